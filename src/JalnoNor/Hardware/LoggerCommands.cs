namespace JalnoNor.Hardware
{
    /// <summary>
    /// Command byte of a MultiSerial frame (byte 3 of the command, byte 1 of the reply). The
    /// logger echoes it in its reply, and CommModule matches replies on it. PhysLoggerHW, the
    /// consoles and the quantities use one set of names and PhysLoggerMachine (the firmware
    /// emulator) uses the firmware's names; where both name one command, the second name is an
    /// alias of the first, so what is sent is what is answered.
    /// </summary>
    public enum LoggerCommands : byte
    {
        /// <summary>Answers the number of quantities resident on the logger.</summary>
        echoTest = 1,
        QuantityCount = echoTest,

        /// <summary>[q index, name length, value length, 2 bytes, name, value] → "yes" or "no".</summary>
        setPropertyValue = 2,
        SetPropertyValue = setPropertyValue,
        PROP_SET = setPropertyValue,

        /// <summary>[q index, name length, 2 bytes, name] → "resp=yes,answer=..." or "resp=no".</summary>
        getPropertyValue = 3,
        GetPropertyValue = getPropertyValue,
        PROP_GET = getPropertyValue,

        /// <summary>[q index]: the quantity is added to the streamed (fired) packet.</summary>
        addQToFiring = 4,
        nAddDas = addQToFiring,

        /// <summary>[q index]: the quantity leaves the streamed packet.</summary>
        removeQFromFiring = 5,
        nRemoveDas = removeQFromFiring,

        /// <summary>[q index]: the quantity's output is driven from its first dependency.</summary>
        addQToPanel = 6,
        nDasOn = addQToPanel,

        /// <summary>Stops streaming fired packets.</summary>
        disableDac = 7,
        StreamPause = disableDac,
        Stop = disableDac,

        /// <summary>Starts streaming fired packets.</summary>
        enableDac = 8,
        StreamResume = enableDac,
        Start = enableDac,

        /// <summary>[class id, expected quantity count]: adds a quantity of that class.</summary>
        addDeclaredQuantity = 9,
        NewQuantity = addDeclaredQuantity,

        /// <summary>Answers the number of devices on the digital bus.</summary>
        getDeviceCount = 10,
        DeviceCount = getDeviceCount,

        /// <summary>[device index] → signature.</summary>
        getDeviceSignature = 11,
        DeviceInfoSignature = getDeviceSignature,

        /// <summary>[device index] → bus address.</summary>
        getDeviceAddress = 12,
        DeviceInfoAddress = getDeviceAddress,

        /// <summary>[device index] → health index.</summary>
        getDeviceHealth = 13,
        DeviceInfoHealth = getDeviceHealth,

        /// <summary>[q index] → bus address of the device the quantity belongs to.</summary>
        getDeviceAddressFromQuantity = 14,
        ParentDeviceOf = getDeviceAddressFromQuantity,

        /// <summary>[device index] → one byte, 1 when the device answers on the bus.</summary>
        getDeviceLifeStatus = 15,
        RescanModbusDeviceHealth = getDeviceLifeStatus,

        /// <summary>[q index, dependency q index, dependency index].</summary>
        setDependency = 16,
        DEP_DYNAMIC_SET = setDependency,

        /// <summary>[q index, dependency index, float value].</summary>
        setConstDependency = 17,
        DEP_CONSTANT_SET = setConstDependency,

        /// <summary>[float offset]: offsets the logger's time.</summary>
        makeHWTimeOffsetUs = 18,
        nResumeTime = makeHWTimeOffsetUs,

        /// <summary>[q index, float value]: sets an output once.</summary>
        setConstValue = 19,
        SetOutputvalueOnce = setConstValue,

        /// <summary>Answers the session as "type=...,id=...".</summary>
        getVendor = 20,
        GetSessionId = getVendor,
        GetSessionInfo = getVendor,

        setKmachooOperationMode = 21,
        getKmachooOperationMode = 22,

        /// <summary>Attaches the devices found on (or emulated for) the bus and aligns the bus.</summary>
        allowVirtualDevice = 23,
        RescanModbusBus = allowVirtualDevice,

        giveResidentPhysDeviceCount = 24,

        /// <summary>Answers the instrument's name; used to identify an instrument on a serial port.</summary>
        getHardwareType = 25,

        /// <summary>[q index] → class id.</summary>
        giveResidentPhysDeviceCID = 26,
        QuantityClassId = giveResidentPhysDeviceCID,

        /// <summary>[q index] → "1" for a multiserial quantity, else "0".</summary>
        giveResidentPhysDeviceConsistency = 27,
        QuantityIsMultiSerial = giveResidentPhysDeviceConsistency,

        /// <summary>[q index] → number of dependencies (sub-quantities) of the quantity.</summary>
        giveResidentPhysDeviceSubquantityCount = 28,
        QuantityDependencyCount = giveResidentPhysDeviceSubquantityCount,

        requestPhysToReset = 29,
        HWReset = requestPhysToReset,

        /// <summary>Sent by the logger on its own; the payload is the notification text.</summary>
        Notification = 30,

        /// <summary>[q index, dependency index] → "type=...,value=..." or "type=...,index=...".</summary>
        QuantityDependencyType = 31,

        /// <summary>[4-byte session id]: stores the state under that session.</summary>
        SetSessionId = 32,
        MarkAsFresh = 33,
        NotifyAppSync = 34,
        PauseAutoSave = 35,
        ResumeAutoSave = 36,
        PauseTime = 37,
        ResetTime = 38,
        ResumeIOState = 39,

        /// <summary>[q index, 2-byte n, 2-byte delay] → averaged value.</summary>
        SetNTimes = 40,
        SwapQuantities = 41,
        SwapDevices = 42,

        /// <summary>[q index]: the quantity's output stops following its dependency.</summary>
        nDasOff = 43,

        /// <summary>[q index, name length, name, value length, value].</summary>
        QSetProp = 44,
        /// <summary>[q index, name length, name].</summary>
        QGetProp = 45,

        /// <summary>[2-byte word address, 2-byte word count] → the words.</summary>
        SdEepRead = 46,
        readEEPROM = SdEepRead,
        /// <summary>[2-byte word address, 2-byte word count, words].</summary>
        SdEepWrite = 47,
        writeEEPROM = SdEepWrite,

        /// <summary>[channel, DG444 flag].</summary>
        DacLinearize = 48,
    }
}
