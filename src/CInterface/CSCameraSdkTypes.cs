using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace GARTARO.CameraSdk.CInterface
{
    /// <summary>
    /// Keeps GCHandles, delegates and objects that native code may reach during a P/Invoke alive
    /// until Dispose, then frees the handles. Create it in a using block around the native call.
    /// </summary>
    internal class GcHandleCleaner : IDisposable
    {
        private readonly List<GCHandle> mHandles = new List<GCHandle>();
        private readonly List<object> mKeptAlive = new List<object>();

        public GcHandleCleaner(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Names the native call the cleaner serves.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The handle is freed on Dispose.
        /// </summary>
        public void CleanEventually(GCHandle handle)
        {
            lock (mHandles)
            {
                mHandles.Add(handle);
            }
        }

        /// <summary>
        /// The object, mostly a delegate whose function pointer native code holds, stays reachable
        /// until Dispose.
        /// </summary>
        public void CleanEventually(object keepAlive)
        {
            lock (mHandles)
            {
                mKeptAlive.Add(keepAlive);
            }
        }

        public void Dispose()
        {
            lock (mHandles)
            {
                foreach (var handle in mHandles)
                {
                    if (handle.IsAllocated)
                    {
                        handle.Free();
                    }
                }
                mHandles.Clear();
                mKeptAlive.Clear();
            }
        }
    }

    /// <summary>
    /// A text that native code writes and reads through function pointers, over a managed
    /// StringBuilder reached by a GCHandle, the way CsC_CameraList works for its list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_String
    {
        // void (*Set)(const char16_t* text);
        public IntPtr Set;

        // uint32_t (*Get)(char16_t* buffer, uint32_t capacity); copies at most capacity - 1
        // characters and a terminator, and returns the length of the whole text
        public IntPtr Get;

        // void* mStringHandle;
        public IntPtr mStringHandle;

        // This ensures the same memory layout on the other side of the PInvoke
        public uint mConsistency = 0xAABBCCDD;

        /// <summary>
        /// An empty string that has no builder behind it, for fields the native side leaves unset.
        /// </summary>
        public CsC_String()
        {
        }

        public CsC_String(StringBuilder backingString, GcHandleCleaner cleaner)
        {
            var backingStringHandle = GCHandle.Alloc(backingString);
            mStringHandle = GCHandle.ToIntPtr(backingStringHandle);
            cleaner.CleanEventually(backingStringHandle);

            SetFunc setLambda = (string text) => { backingString.Clear().Append(text); };
            Set = Marshal.GetFunctionPointerForDelegate(setLambda);
            cleaner.CleanEventually(setLambda); // MUST BE DISPOSED AFTER PINVOKE COMPLETES!

            GetFunc getLambda = (IntPtr buffer, uint capacity) =>
            {
                string text = backingString.ToString();
                int count = Math.Min(text.Length, (int)capacity - 1);
                if (count >= 0)
                {
                    Marshal.Copy(text.ToCharArray(), 0, buffer, count);
                    Marshal.WriteInt16(buffer, count * 2, 0);
                }
                return (uint)text.Length;
            };
            Get = Marshal.GetFunctionPointerForDelegate(getLambda);
            cleaner.CleanEventually(getLambda); // MUST BE DISPOSED AFTER PINVOKE COMPLETES!
        }

        /// <summary>
        /// Reads the text through the handle, so it works on the instance that was built here and
        /// on a copy that the marshaler made from native memory. Null when no builder is behind it.
        /// </summary>
        public string Cs_GetString()
        {
            if (mStringHandle == IntPtr.Zero)
            {
                return null;
            }
            return GCHandle.FromIntPtr(mStringHandle).Target.ToString();
        }

        private delegate void SetFunc([MarshalAs(UnmanagedType.LPWStr)] string text);
        private delegate uint GetFunc(IntPtr buffer, uint capacity);
    }

    /// <summary>
    /// Lets native code create a new CsC_String inside a struct it is filling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_StringFactory
    {
        // void (*Create)(CsC_String* target);
        public IntPtr Create;

        // This ensures the same memory layout on the other side of the PInvoke
        public uint mConsistency = 0xAABBCCDD;

        public CsC_StringFactory(GcHandleCleaner cleaner)
        {
            CreateFunc createLambda = (IntPtr target) =>
            {
                Marshal.StructureToPtr(new CsC_String(new StringBuilder(), cleaner), target, false);
            };
            Create = Marshal.GetFunctionPointerForDelegate(createLambda);
            cleaner.CleanEventually(createLambda); // MUST BE DISPOSED AFTER PINVOKE COMPLETES!
        }

        private delegate void CreateFunc(IntPtr target);
    }

    /// <summary>
    /// A list of uint that native code fills through Add, like CsC_CameraList.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_UIntList
    {
        // uint8_t (*Add)(uint32_t item);
        public IntPtr Add;

        // This ensures the same memory layout on the other side of the PInvoke
        public uint mConsistency = 0xAABBCCDD;

        public CsC_UIntList(IList<uint> backingList, GcHandleCleaner cleaner)
        {
            AddFunc addLambda = (uint item) => { backingList.Add(item); return 1; };
            Add = Marshal.GetFunctionPointerForDelegate(addLambda);
            cleaner.CleanEventually(addLambda); // MUST BE DISPOSED AFTER PINVOKE COMPLETES!
        }

        private delegate byte AddFunc(uint item);
    }

    /// <summary>
    /// The SDK version. magicEnd starts with the bindings' own marker, which the native side must
    /// write back unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_Version
    {
        public uint major;
        public uint minor;
        public uint build;
        public uint magicEnd = 0xAABBCCDD;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_ValuePoint
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_ValueArea
    {
        public int width;
        public int height;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_ValueAreaFloat
    {
        public double width;
        public double height;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_ValueRect
    {
        public CsC_ValuePoint pos = new CsC_ValuePoint();
        public CsC_ValueArea size = new CsC_ValueArea();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_ValueColorFloat
    {
        public double alpha;
        public double red;
        public double green;
        public double blue;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_ValueRange
    {
        public long min;
        public long max;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_ValueRangeFloat
    {
        public double min;
        public double max;
    }

    /// <summary>
    /// A property value of any PropertyType. Only the field that mType names counts; the text
    /// of the value, an enum's label among others, is in mPresentationString.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_PropertyValue
    {
        /// <summary>
        /// Holds a PropertyType value stored as its int.
        /// </summary>
        public int mType;
        public long mInt;
        public double mDouble;
        public CsC_String mString = new CsC_String();
        public CsC_String mPresentationString = new CsC_String();
        public CsC_ValuePoint mPoint = new CsC_ValuePoint();
        public CsC_ValueArea mArea = new CsC_ValueArea();
        public CsC_ValueAreaFloat mAreaFloat = new CsC_ValueAreaFloat();
        public CsC_ValueRect mRect = new CsC_ValueRect();
        public CsC_ValueColorFloat mColor = new CsC_ValueColorFloat();
        public CsC_ValueRange mRange = new CsC_ValueRange();
        public CsC_ValueRangeFloat mRangeFloat = new CsC_ValueRangeFloat();

        // This ensures the same memory layout on the other side of the PInvoke
        public uint mConsistency = 0xAABBCCDD;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_PropertyRange
    {
        /// <summary>
        /// A byte flag: Min and Max only count when it is nonzero.
        /// </summary>
        public byte mHas;
        public CsC_PropertyValue mMin = new CsC_PropertyValue();
        public CsC_PropertyValue mMax = new CsC_PropertyValue();
    }

    /// <summary>
    /// The specification of one property. Native code fills the fields, creates the strings
    /// through a CsC_StringFactory and adds the value list through Add.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_PropertySpecification
    {
        public uint mPropertyId;
        public CsC_PropertyValue mValue = new CsC_PropertyValue();
        public CsC_PropertyValue mDefault = new CsC_PropertyValue();
        public CsC_String mName = new CsC_String();
        public CsC_String mGroup = new CsC_String();
        public CsC_String mUnitString = new CsC_String();
        public CsC_String mDescription = new CsC_String();
        public byte mReadOnly;
        public byte mEnabled;
        /// <summary>
        /// Holds a PropertyUserLevel value stored as its int.
        /// </summary>
        public int mUserLevel;
        public byte mSelectOnly;
        public byte mDisplayAsHex;
        public byte mRefreshRequired;
        public uint mDisplayIndex;
        public CsC_PropertyRange mRange = new CsC_PropertyRange();

        // uint8_t (*Add)(CsC_PropertyValue* item);
        public IntPtr Add;

        // void* mListHandle;
        public IntPtr mListHandle;

        // This ensures the same memory layout on the other side of the PInvoke
        public uint mConsistency = 0xAABBCCDD;

        public CsC_PropertySpecification(GcHandleCleaner cleaner)
        {
            var backingList = new List<CsC_PropertyValue>();
            var backingListHandle = GCHandle.Alloc(backingList);
            mListHandle = GCHandle.ToIntPtr(backingListHandle);
            cleaner.CleanEventually(backingListHandle);

            AddFunc addLambda = (CsC_PropertyValue item) => { backingList.Add(item); return 1; };
            Add = Marshal.GetFunctionPointerForDelegate(addLambda);
            cleaner.CleanEventually(addLambda); // MUST BE DISPOSED AFTER PINVOKE COMPLETES!
        }

        /// <summary>
        /// The value list that native code added, read through the list handle, which stays valid
        /// until the cleaner is disposed.
        /// </summary>
        public IList<CsC_PropertyValue> Cs_GetValueList()
        {
            return (IList<CsC_PropertyValue>)GCHandle.FromIntPtr(mListHandle).Target;
        }

        private delegate byte AddFunc(CsC_PropertyValue item);
    }

    /// <summary>
    /// Describes a live view frame: its byte size, its size in pixels, the crop it shows, the
    /// crop that was asked for and the size of the whole image.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal class CsC_LiveViewImageMeta
    {
        public uint mImageSize;
        public uint mWidth;
        public uint mHeight;
        /// <summary>
        /// Bytes per pixel.
        /// </summary>
        public uint mPixelSize;
        public LiveViewBitmapFormat mFormat;
        public CsC_ValueRect mSourceCrop = new CsC_ValueRect();
        public CsC_ValueRect mRequestedCrop = new CsC_ValueRect();
        public CsC_ValueArea mFullImageSize = new CsC_ValueArea();

        // This ensures the same memory layout on the other side of the PInvoke
        public uint mConsistency = 0xAABBCCDD;
    }
}
