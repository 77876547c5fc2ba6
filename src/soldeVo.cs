/*
 * Wraps a native OPC server library through P/Invoke so managed code can publish tags to OPC
 * clients and react when clients write them. The caller sets velvatixGuid and then calls
 * velvatixInitOPC, which starts the native server and registers LocalWriteCallBack. It keeps that
 * delegate alive in a GCHandle until velvatixDownOPC or Dispose shuts the server down. Tags are
 * created by name and then updated, read and removed by the 32-bit handle CreateTag returns.
 * Quality is passed as the OPC_Quality enum, and timestamps move as a long that l2iUnion splits
 * into or joins from a FILETIME. A client write reaches LocalWriteCallBack, which stores the value
 * back into the tag and raises velvatixEventWriteTag with the handle and value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace soldeVo
{
    // define a event args don't delete it
    public class velvatixEventArgs:EventArgs
    {
        /// <summary>
        /// Tag handle from the native library, the same kind of handle CreateTag returns and
        /// UpdateTag accepts.
        /// </summary>
        public uint opcHandle;
        /// <summary>
        /// The initializer is always replaced by the constructor argument, so this holds whatever
        /// value the client wrote, including null if that is what arrives.
        /// </summary>
        public object opcValue = new object();
        public velvatixEventArgs(uint tMyHandle, object tMyValue)
        {
            this.opcHandle = tMyHandle;
            this.opcValue = tMyValue;
        }
    }
    // define a delegation  don't delete it
    public delegate void velvatixEventHandler(velvatixEventArgs e);
    public delegate void EnableNotificationCallBack(IntPtr MyHandle, ref object pNewValue, ref ushort pDeviceError);
    /// <summary>
    /// Static extern members call straight into the native library. Instance members add the CLSID,
    /// the write callback and its lifetime, and the conversions of quality and timestamp.
    /// </summary>
    public class velvatixOPCSrvCls:IDisposable
    {
     /* --------------------------------------------------------------------*/
     #region  Delegate Types
    public delegate void WriteNotificationDelegate(uint hItem, 
                                                  [MarshalAs(UnmanagedType.Struct)]ref object Value, 
                                                  ref UInt32 ResultCode);
    /// <summary>
    /// These are the native callback signatures. LPStr strings marshal as ANSI char pointers, and
    /// objects marked Struct marshal as VARIANT. This class registers only
    /// WriteNotificationDelegate.
    /// </summary>
    public delegate void UnknownItemDelegate([MarshalAs(UnmanagedType.LPStr)]string PathName, 
                                              [MarshalAs(UnmanagedType.LPStr)]string ItemName);
    public delegate void ItemRemovedDelegate(uint hItem, 
                                             [MarshalAs(UnmanagedType.LPStr)]string PathName,
                [MarshalAs(UnmanagedType.LPStr)]string ItemName);
    public delegate void DisconnectDelegate(uint NumbrClients);
    public delegate void EventMsgDelegate([MarshalAs(UnmanagedType.LPStr)]string Message);
    public delegate void RateChangeDelegate(uint Handle, uint Rate);
    /// <summary>
    /// Value, Quality and Timestamp are passed by ref, so the callee fills them in for the native
    /// side.
    /// </summary>
    public delegate void DeviceReadDelegate(uint hItem, 
                                           ref object Value, 
                                           ref ushort Quality, 
                                           ref System.Runtime.InteropServices.ComTypes.FILETIME Timestamp);
    public delegate void ErrorCallbackDelegate(uint handle, 
                                              uint ResultCode, 
                                              [MarshalAs(UnmanagedType.LPStr)]string Message);
    #endregion /*Delegate Types*/
    //WTOPCsvr.dll
     /*-----------------------------------------------------------------------*/
    #region  Utility Functions
    [DllImport("WtOPCSvr.dll", EntryPoint = "Deactivate30MinTimer", SetLastError = true)]
    public static extern bool Deactivate30MinTimer([MarshalAs(UnmanagedType.LPStr)] string Authorization);
    [DllImport("WtOPCsvr.dll")]
    public static extern short WTOPCsvrRevision();
    [DllImport("WtOPCsvr.dll")]
    public static extern bool SetThreadingModel(uint dwCoInit);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool InitWTOPCsvr([MarshalAs(UnmanagedType.LPStr)]string CLSID_Svr, uint ServerRate);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool UninitWTOPCsvr();
    [DllImport("WtOPCsvr.dll")]
    public static extern bool ResetServerRate(uint ServerRate);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool UpdateRegistry([MarshalAs(UnmanagedType.LPStr)]string CLSID_Svr, 
                                           [MarshalAs(UnmanagedType.LPStr)]string Name, 
                                           [MarshalAs(UnmanagedType.LPStr)]string Descr, 
                                           [MarshalAs(UnmanagedType.LPStr)]string ExePath);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool AddLocalServiceKeysToRegistry([MarshalAs(UnmanagedType.LPStr)]string Name);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool UnregisterServer([MarshalAs(UnmanagedType.LPStr)]string CLSID_Svr, [MarshalAs(UnmanagedType.LPStr)]string Name);
    [DllImport("WtOPCsvr.dll")]
    public static extern void SetVendorInfo([MarshalAs(UnmanagedType.LPStr)]string VendorInfo);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool SetCaseSensitivity(bool bOn);
    [DllImport("WtOPCsvr.dll")]
    public static extern char SetWtOPCsvrQualifier(char qualifier);
    /// <summary>
    /// The returned handle is the key for every later UpdateTag, ReadTag, SuspendTagUpdates and
    /// RemoveTag call on this tag. Value crosses as a VARIANT.
    /// </summary>
    [DllImport("WtOPCsvr.dll")]
    public static extern UInt32 CreateTag([MarshalAs(UnmanagedType.LPStr)]string Name, [MarshalAs(UnmanagedType.Struct)]object Value, ushort InitialQuality, bool IsWritable);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool UpdateTag(UInt32 TagHandle, [MarshalAs(UnmanagedType.Struct)]object Value, ushort Quality);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool UpdateTagWithTimeStamp(uint TagHandle, 
                                                    [MarshalAs(UnmanagedType.Struct)]object Value, 
                                                    ushort Quality, 
                                                    System.Runtime.InteropServices.ComTypes.FILETIME timestamp);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool UpdateTagByName([MarshalAs(UnmanagedType.LPStr)] string Name, object Value, ushort Quality);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool UpdateTagWithTimeStampByName([MarshalAs(UnmanagedType.LPStr)] string Name, 
                                                          object Value, System.Runtime.InteropServices.ComTypes.FILETIME TimeStamp, ushort Quality);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool SetTagProperties(UInt32 TagHandle, uint PropertyID, [MarshalAs(UnmanagedType.LPStr)]string Description, object Value);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool ReadTag(UInt32 TagHandle, [MarshalAs(UnmanagedType.Struct)]ref object Value);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool ReadTagWithTimeStamp(uint TagHandle, [MarshalAs(UnmanagedType.Struct)]ref object Value, ref ushort Quality, 
                                                    ref System.Runtime.InteropServices.ComTypes.FILETIME Timestamp);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool SuspendTagUpdates(UInt32 TagHandle, bool OnOff);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool RemoveTag(uint TagHandle);
    [DllImport("WtOPCsvr.dll")]
    public static extern uint SetHashing(uint sizeHash);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool StartUpdateTags();
    [DllImport("WtOPCsvr.dll")]
    public static extern bool UpdateTagToList(uint TagHandle, object Value, ushort Quality);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool UpdateTagWithTimeStampToList(uint TagHandle, 
                                                           object Value, 
                                                           System.Runtime.InteropServices.ComTypes.FILETIME TimeStamp, ushort Quality);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool EndUpdateTags();
    [DllImport("WtOPCsvr.dll")]
    public static extern int NumbrClientConnections();
    [DllImport("WtOPCsvr.dll")]
    public static extern void RequestDisconnect();
    [DllImport("WtOPCsvr.dll")]    
    public static extern bool RefreshAllClients();
    [DllImport("WtOPCsvr.dll")]
    public static extern bool ConvertVBDateToFileTime1(ref double VBDate, 
                                                       ref System.Runtime.InteropServices.ComTypes.FILETIME FileTime);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool ConvertFileTimeToVBDate1(ref System.Runtime.InteropServices.ComTypes.FILETIME FileTime, 
                                                       ref double VBDate);
    [DllImport("WtOPCsvr.dll")]
    public static extern bool VBCreateFileTime(ushort Year, ushort Month, ushort Day, ushort Hour, 
                                              ushort Minute, ushort Second, ushort Milliseconds, 
                                              ref System.Runtime.InteropServices.ComTypes.FILETIME FileTime);
    #endregion /*Utility Functions*/
     /*------------------------------------------------------------------------*/
    #region Event Notification Functions

    [DllImport("WtOPCsvr.dll")]
    public static extern bool EnableWriteNotification(WriteNotificationDelegate Callback, bool ConvertToNativeType);

    [DllImport("WtOPCsvr.dll")]
    public static extern bool EnableUnknownItemNotification(UnknownItemDelegate Callback);

    [DllImport("WtOPCsvr.dll")]
    public static extern bool EnableItemRemovalNotification(ItemRemovedDelegate Callback);

    [DllImport("WtOPCsvr.dll")]
    public static extern bool EnableDisconnectNotification(DisconnectDelegate Callback);

    [DllImport("WtOPCsvr.dll")]
    public static extern bool EnableEventMsgs(EventMsgDelegate Callback);

    [DllImport("WtOPCsvr.dll")]
    public static extern bool EnableRateNotification(RateChangeDelegate Callback);

    [DllImport("WtOPCsvr.dll")]
    public static extern bool EnableDeviceRead(DeviceReadDelegate Callback);

    [DllImport("WtOPCsvr.dll")]
    public static extern bool EnableErrorCallback(ErrorCallbackDelegate Callback);
    #endregion /*Event notification Functions*/ 
    /*--------------------------------------------------------------------------*/
    public uint velvatixServerRate = 250;
    public string velvatixGuid;
    // allocate a GCHandle instance
    private GCHandle gch;

    /* --------------------------------------------------*/
    // define the event handle
    private velvatixEventHandler writeTagHandler;

    // define the event
    public event velvatixEventHandler velvatixEventWriteTag
    {
        // Lock-free subscribe: it combines the new handler with a snapshot, and CompareExchange
        // stores the result only if the field still equals that snapshot. If another thread
        // changed the field in between, the loop retries with the value it returned, so concurrent
        // subscriptions are not lost.
        add
        {
            velvatixEventHandler current = writeTagHandler;
            velvatixEventHandler expected;
            do
            {
                expected = current;
                velvatixEventHandler updated = (velvatixEventHandler)Delegate.Combine(expected, value);
                current = System.Threading.Interlocked.CompareExchange<velvatixEventHandler>(ref writeTagHandler, updated, expected);

            } while (current != expected);
        }
        // Same retry loop for unsubscribing. Removing a handler that is not in the list produces
        // an unchanged delegate, which is still stored.
        remove
        {
            velvatixEventHandler current = writeTagHandler;
            velvatixEventHandler expected;
            do
            {
                expected = current;
                velvatixEventHandler updated = (velvatixEventHandler)Delegate.Remove(expected, value);
                current = System.Threading.Interlocked.CompareExchange<velvatixEventHandler>(ref writeTagHandler, updated, expected);

            } while (current != expected);
        }

    }
    /// <summary>
    /// Called by the native library when a client writes a tag. The value is written back into the
    /// tag with GOOD quality, ResultCode is set to the GOOD value (0xC0), and then subscribers run.
    /// Any exception, including one thrown by a subscriber after ResultCode was set, ends with
    /// ResultCode 0.
    /// </summary>
    public void LocalWriteCallBack(uint hItem, ref object Value, ref UInt32 ResultCode)
    {
        try
        {
            velvatixEventArgs e1 = new velvatixEventArgs(hItem, Value);
            UpdateTag(hItem, Value, (ushort)OPC_Quality.OPC_QUALITY_GOOD);
            ResultCode = (uint)OPC_Quality.OPC_QUALITY_GOOD;
            // The null-conditional operator reads the field once, so a handler removed mid-call
            // does not cause a null dereference. Handlers run on whatever thread the native
            // library calls back on.
            writeTagHandler?.Invoke(e1);
        }
        catch
        {
            ResultCode = 0;
        }
    }
    // init the opc server   
    public int velvatixInitOPC()
    {
        
        SetVendorInfo("www.opcvendor.example");
        // velvatixGuid is passed as the server CLSID string, so set it before this call.
        // velvatixServerRate defaults to 250.
        bool Result = InitWTOPCsvr(velvatixGuid, velvatixServerRate);
        if (!Result)
        {
            // Return code 1 means native init failed. No callback has been registered and gch is
            // unchanged.
            return 1;
        }

        // define callback function
        WriteNotificationDelegate callback = new WriteNotificationDelegate(LocalWriteCallBack);
        // The native library keeps only a raw pointer to this delegate, so the handle pins it
        // against garbage collection for as long as the server can call back. It is released in
        // velvatixDownOPC, or here when init runs again and a new delegate takes its place.
        if (gch.IsAllocated)
        {
            gch.Free();
        }
        // GCHandle.Alloc gives a normal handle, which keeps the delegate reachable without pinning
        // its memory.
        gch = GCHandle.Alloc(callback);

        Result = EnableWriteNotification(callback, true);
        if (!Result)
        {
            // Return code 2 means callback registration failed. The server is already initialized
            // and gch stays allocated, so velvatixDownOPC will still uninitialize it.
            return 2;
        }
        return 0;
    }
    // register the opc sever
    public int velvatixUpdateRegistry(string Name, string Descr, string ExePath)
    {
        int ResultCode = 0;
        // velvatixGuid must match the CLSID used at init, so the registry entry points clients at
        // this server. The method returns 0 on success and 1 on failure.
        bool Result = UpdateRegistry(velvatixGuid, Name, Descr, ExePath);
        if (!Result)
        {
            ResultCode = 1;
        }
        return ResultCode;
    }
    // unregister the opc server
    public int velvatixUnregisterServer(string Name)
    {
        int ResultCode = 0;
        // Uses the same velvatixGuid as registration. Returns 0 on success and 1 on failure.
        bool Result = UnregisterServer(velvatixGuid, Name);
        if (!Result)
        {
            ResultCode = 1;
        }
        return ResultCode;
    }
    public int velvatixDeactivate30MinTimer(string pID)
    {
        bool Result = false;
        int ResultCode = 0;// 0--true 1--guid error 2--timer error
        // Exact, case-sensitive string equality. Any other pID, null included, returns 1 without
        // calling the native library.
        if (pID == "B44540C7-51FF-4fa5-BD16-3C32EDE3FDCE")
        {
            // The native call receives this fixed authorization string, not pID.
            Result = Deactivate30MinTimer("YOUR_AUTHORIZATION_CODE");
            if (!Result)
            {
                ResultCode = 2;
            }
        }
        else
        {
            ResultCode = 1;
        }
        return ResultCode;
    }
    // down the opc server
    public void velvatixDownOPC()
    {
        try
        {
            // Shuts the native server down, so it can no longer call the delegate, then frees the
            // handle taken in velvatixInitOPC. An instance that holds no handle leaves the server
            // as it is. Any exception is swallowed, so callers get no failure signal.
            if (gch.IsAllocated)
            {
                UninitWTOPCsvr();
                gch.Free();
            }
        }
        catch
        {
        }

    }
    // totel numbers of the client connections
    public int velvatixNumberOfClientConnectioned()
    {
        return NumbrClientConnections();
    }
    //create tag
    public UInt32 velvatixCreateTag(string Name, object Value,  OPC_Quality InitialQuality, bool IsWriteable)
    {
        // The enum's ushort value is passed as the quality word. A handle of 0 is simply returned
        // to the caller unchanged.
        return CreateTag(Name, Value, (ushort)InitialQuality, IsWriteable);
    }
    /// <summary>
    /// An exception while calling or marshalling returns false and sets Value to a boxed int 0. A
    /// plain false from the native call leaves Value as the native side left it.
    /// </summary>
    public bool velvatixReadTag(UInt32 TagHandle, ref object Value)
    {
        bool Result = true;
        try
        {
            Result = ReadTag(TagHandle, ref Value);
        }
        catch
        {
            Result = false;
            Value = 0;
        }

        return Result;
    }
    /// <summary>
    /// Same pattern as velvatixReadTag: the native result passes through, and only an exception
    /// turns into false.
    /// </summary>
    public bool velvatixUpdateTag(UInt32 TagHandle, object Value, OPC_Quality Quality)
    {
        bool Result = true;
        try
        {
            Result = UpdateTag(TagHandle, Value, (ushort)Quality);
        }
        catch
        {
            Result = false;
        }
        return Result;
    }
    /// <summary>
    /// Unlike the read and update wrappers, this one has no try/catch, so marshalling exceptions
    /// reach the caller.
    /// </summary>
    public bool velvatixUpdateTagWithTimeStamp(uint TagHandle,
                                          object Value,
                                          OPC_Quality Quality,
                                          long timestamp)
    {
        System.Runtime.InteropServices.ComTypes.FILETIME fileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
        // FILETIME is two 32-bit halves. The union splits the 64-bit value: low at offset 0 and
        // high at offset 4. For example, 0x0000000100000002 gives
        // dwHighDateTime 1 and dwLowDateTime 2. A value from DateTime.ToFileTimeUtc, in 100 ns
        // ticks since 1601, fits this layout.
        l2iUnion halves = new l2iUnion();
        halves.whole = timestamp;
        fileTime.dwHighDateTime = halves.high;
        fileTime.dwLowDateTime = halves.low;

        return UpdateTagWithTimeStamp(TagHandle, Value, (ushort)Quality, fileTime);

    }
    /// <summary>
    /// Value and Quality are filled by the native call. On failure, timestamp is forced to 0 while
    /// Value and Quality keep what the native side left.
    /// </summary>
    public bool velvatixReadTagWithTimeStamp(uint TagHandle, ref object Value, ref ushort Quality, ref long timestamp)
    {
        System.Runtime.InteropServices.ComTypes.FILETIME fileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
        l2iUnion halves = new l2iUnion();

        // The halves are copied only after a successful read, so a failed read never combines
        // leftover FILETIME fields.
        bool Result = ReadTagWithTimeStamp(TagHandle, ref Value, ref Quality, ref fileTime);
        if (Result)
        {
            // Joins the two halves back into one 64-bit value, the reverse of
            // velvatixUpdateTagWithTimeStamp.
            halves.high = fileTime.dwHighDateTime;
            halves.low = fileTime.dwLowDateTime;
            timestamp = halves.whole;
        }
        else
        {
            timestamp = 0;
        }
        return Result;
    }
    public bool velvatixRemoveTag(uint TagHandle)
    {
        return RemoveTag(TagHandle);
    }
    #region IDisposable成员
    public void Dispose()
    {
        // Finalization is suppressed first, so the finalizer cannot run a second pass after
        // explicit disposal.
        System.GC.SuppressFinalize(this);
        Dispose(true);
    }
    public void Close()
    {
        // Close is just another name for Dispose.
        Dispose();
    }
    private void Dispose(bool disposing)
    {
        // Locks on the instance, so two threads disposing at the same time run velvatixDownOPC one
        // after the other.
        lock (this)
        {
            // Only explicit disposal shuts the server down. With disposing false nothing runs.
            if (disposing)
            {
                this.velvatixDownOPC();
            }
        }
    }
    ~velvatixOPCSrvCls()
    {
        // Because disposing is false here, the finalizer path leaves the native server and the
        // GCHandle as they are.
        Dispose(false);
    }
    #endregion
    }
    /* end define velvatixOPCServer Class*/
    #region   Structures
    [StructLayout(LayoutKind.Explicit)]
    internal struct l2iUnion
    {
        /// <summary>
        /// whole, low and high share the same 8 bytes. The split depends on little-endian byte
        /// order, as on x86 and x64 Windows.
        /// </summary>
        [FieldOffset(0)]
        public Int64 whole;
        [FieldOffset(0)]
        public Int32 low;
        [FieldOffset(4)]
        public Int32 high;
    }
    #endregion /*Structures*/
    /*-------------------------------------------------------------------------*/
    #region Enumerations 
   
     
    public enum OPC_Quality:ushort
        {
          /// <summary>
          /// These follow the OPC DA quality byte, where bits 7 and 6 give the status (00 bad, 01
          /// uncertain, 11 good) and the substatus and limit bits are zero. Values are cast to
          /// ushort before they are passed to the native calls.
          /// </summary>
          OPC_QUALITY_BAD         = 0x0000,
          OPC_QUALITY_UNCERTAIN   = 0x0040,
        OPC_QUALITY_GOOD = 0x00C0,
    }
    #endregion /*Enumerations*/
}
