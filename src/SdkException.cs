using System;


namespace GARTARO.CameraSdk
{
    /// <summary>
    /// Carries the ErrorCode plus the latest native error text, when there is any.
    /// </summary>
    public class SdkException : Exception
    {

        internal static void ThrowOnNonSuccess(int errorCode)
        {
            if (errorCode != 0)
            {
                throw new SdkException((ErrorCode)errorCode);
            }
        }



        /// <summary>
        /// the (CSDK) ErrorCode enum - self-documenting extra information
        /// </summary>
        public ErrorCode ErrorCode { get; } = ErrorCode.kError;


        /// <summary>
        /// The latest CSDK error message:
        /// mostly technical description of an error
        /// </summary>
        public string ErrorMessage { get; }


        /// <summary>
        /// constructor to throw a new SdkException
        /// </summary>
        /// <param name="errorCode"></param>
        public SdkException(ErrorCode errorCode) 
                    : base(string.Format("SDK error id: {0}", errorCode))
        {
            // Building this exception calls into the native library through the singleton,
            // creating the Sdk if it does not exist yet.
            ErrorMessage = Sdk.Get.GetLatestErrorMessage();
            // An empty native message is stored as null so that ToString falls back to Message.
            if (ErrorMessage == string.Empty)
            {
                ErrorMessage = null;
            }
            ErrorCode = errorCode;
        }


        /// <summary>
        /// constructor for throwing an exception with
        /// internal (API/.NET) error code an message
        /// </summary>
        /// <param name="code"></param>
        /// <param name="message"></param>
        internal SdkException(ErrorCode code, string message)
                    : base(message)
        {
            // ErrorMessage stays null on this path, so ToString shows the given message.
            ErrorCode = code;
        }


        public override string ToString()
        {
            // Prefers the native text over the base message.
            return string.Format("SdkException ({0}) : {1}", ErrorCode, ErrorMessage != null ? ErrorMessage : Message);
        }
    }
}
