/*
 * Tests the USB3200 card calls against simulated cards. The static constructor sets the number of
 * cards and the input levels through environment variables before any card call. The tests cover
 * finding cards, AI settings and parameters, on-demand and continuous reads, counters, digital
 * lines, the file helpers and the delay. The simulated cards keep their state between tests, so a
 * setting made in one test, such as a physical index, is still there in the next. fLevels repeats
 * the USB3200_STUB_AI levels so that voltages read back can be checked against them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using static Sys.USB3200;
using static Sys.USB3200RSV;
using Xunit;

// One class, so these tests run one after another on the same simulated cards.
public class CardTests
{
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);
    [DllImport("Kernel32.dll")]
    static extern int WaitForSingleObject(nint hHandle, int dwMilliseconds);

    /// <summary>
    /// Must match the USB3200_STUB_AI string below, one value per channel in order.
    /// </summary>
    static readonly double[] fLevels = { 1.5, -2.25, 7 };

    // Before the first call to the card, which reads USB3200_STUB_CARDS once.
    static CardTests()
    {
        // Two cards, so logical indexes 0 and 1 exist and index 2 must fail.
        setenv("USB3200_STUB_CARDS", "2", 1);
        setenv("USB3200_STUB_AI", "1.5,-2.25,7", 1);
    }

    /// <summary>
    /// Allocates CHParam at the full channel count, so each call gets a channel array of the full
    /// length.
    /// </summary>
    static USB3200_AI_PARAM NewAIParam() => new() { CHParam = new USB3200_AI_CH_PARAM[USB3200_MAX_AI_CHANNELS] };

    static void AssertLevels(double[] fVolts)
    {
        // Point i belongs to channel i mod 3. With 6 points, index 3 is channel 0 again and must
        // read 1.5 V, within 0.01 V.
        for (int i = 0; i < fVolts.Length; i++) Assert.Equal(fLevels[i % fLevels.Length], fVolts[i], 0.01);
    }

    [Fact]
    public void FindsCardsByLogicalAndPhysicalIndex()
    {
        Assert.Equal(2u, USB3200_DEV_GetCount());
        nint hCard0 = USB3200_DEV_Create(0, false), hCard1 = USB3200_DEV_Create(1, false);
        // With two cards, index 2 has no card and gives -1, not a handle.
        Assert.Equal(-1, USB3200_DEV_Create(2, false));

        Assert.True(USB3200_DEV_SetPhysIdx(hCard1, 7));
        // With the second argument true, Create looks up by physical index, so 7 finds the second
        // card again.
        Assert.Equal(hCard1, USB3200_DEV_Create(7, true));
        uint nLgcIdx = 0, nPhysIdx = 0;
        Assert.True(USB3200_DEV_GetCurrentIdx(hCard1, ref nLgcIdx, ref nPhysIdx));
        // Setting the physical index leaves the logical index at 1.
        Assert.Equal((1u, 7u), (nLgcIdx, nPhysIdx));

        uint nSerial0 = 0, nSerial1 = 0, nUserPID = 0;
        Assert.True(USB3200_DEV_GetSerialNum(hCard0, ref nSerial0));
        Assert.True(USB3200_DEV_GetSerialNum(hCard1, ref nSerial1));
        Assert.NotEqual(nSerial0, nSerial1);
        Assert.True(USB3200_DEV_SetUserPID(hCard0, 0x1234));
        Assert.True(USB3200_DEV_GetUserPID(hCard0, ref nUserPID));
        Assert.Equal(0x1234u, nUserPID);
    }

    [Fact]
    public void ReportsTheAISettingsThatParamsAreVerifiedAgainst()
    {
        nint hDevice = USB3200_DEV_Create(0, false);
        var mainInfo = new USB3200_AI_MAIN_INFO();
        Assert.True(USB3200_AI_GetMainInfo(hDevice, ref mainInfo));
        Assert.Equal((uint)USB3200_MAX_AI_CHANNELS, mainInfo.nChannelCount);
        // The code count is 2 to the power of the resolution. A resolution of 12 would give 4096
        // codes.
        Assert.Equal(1u << (int)mainInfo.nSampResolution, mainInfo.nSampCodeCount);

        var range = new USB3200_AI_SAMP_RANGE_INFO();
        Assert.True(USB3200_AI_GetRangeInfo(hDevice, 0, USB3200_AI_SAMPRANGE_N10_P10V, ref range));
        Assert.Equal((10.0, -10.0, 20.0, 10.0), (range.fMaxVolt, range.fMinVolt, range.fAmplitude, range.fHalfOfAmp));
        // One code spans the 20 V amplitude divided by the code count. With 65536 codes, that is
        // about 0.000305 V.
        Assert.Equal(20.0 / mainInfo.nSampCodeCount, range.fCodeWidth);
        // Range 9 must be refused.
        Assert.False(USB3200_AI_GetRangeInfo(hDevice, 0, 9, ref range));
        var gain = new USB3200_AI_SAMP_GAIN_INFO();
        Assert.True(USB3200_AI_GetGainInfo(hDevice, 0, USB3200_AI_SAMPGAIN_8MULT, ref gain));
        Assert.Equal(8.0, gain.fAmpFactor);
        var rate = new USB3200_AI_SAMP_RATE_INFO();
        Assert.True(USB3200_AI_GetRateInfo(hDevice, ref rate));

        var param = NewAIParam();
        Assert.True(USB3200_AI_LoadParam(hDevice, ref param));
        param.fSampleRate = rate.fMaxRate;
        Assert.True(USB3200_AI_VerifyParam(hDevice, ref param));
        // One channel over the maximum must fail both VerifyParam and InitParam. InitParam gets 0
        // for the event handle.
        param.nSampChanCount = USB3200_MAX_AI_CHANNELS + 1;
        Assert.False(USB3200_AI_VerifyParam(hDevice, ref param));
        Assert.False(USB3200_AI_InitParam(hDevice, ref param, 0));

        param.nSampChanCount = 3;
        Assert.True(USB3200_AI_SaveParam(hDevice, ref param));
        // Resetting the struct after saving shows that LoadParam returns the saved values, 3
        // channels at the maximum rate, and not the reset ones.
        Assert.True(USB3200_AI_ResetParam(hDevice, ref param));
        var loaded = NewAIParam();
        Assert.True(USB3200_AI_LoadParam(hDevice, ref loaded));
        Assert.Equal((3u, rate.fMaxRate), (loaded.nSampChanCount, loaded.fSampleRate));
        Assert.True(USB3200_AI_AutoCal(hDevice));
    }

    [Fact]
    public void ReadsTheInputLevelsOnDemandAndContinuously()
    {
        nint hDevice = USB3200_DEV_Create(0, false);
        var param = NewAIParam();
        // Starts from the reset defaults, so fields left over from the previous test have no
        // effect.
        Assert.True(USB3200_AI_ResetParam(hDevice, ref param));
        param.nSampleMode = USB3200_AI_SAMPMODE_ONE_DEMAND;
        param.nSampChanCount = 3;
        Assert.True(USB3200_AI_InitParam(hDevice, ref param, 0));
        ushort[] nCodes = new ushort[6];
        double[] fVolts = new double[6];
        uint nRetPoints = 0;
        // 6 points across 3 channels are two scans, so the levels repeat once.
        Assert.True(USB3200_AI_OneReadChannels(hDevice, nCodes, 6, ref nRetPoints));
        // Converts the raw codes to volts for the ±10 V range at gain 1. The first elements are
        // passed by ref as the start of each array.
        Assert.True(USB3200_AI_VoltScale(hDevice, USB3200_AI_SAMPRANGE_N10_P10V, USB3200_AI_SAMPGAIN_1MULT, ref fVolts[0], ref nCodes[0], 6, ref nRetPoints));
        Assert.Equal(6u, nRetPoints);
        AssertLevels(fVolts);
        Assert.True(USB3200_AI_OneReadChannelsV(hDevice, ref fVolts[0], 6, ref nRetPoints));
        AssertLevels(fVolts);
        Assert.True(USB3200_AI_SOneReadChannelsV(hDevice, fVolts, 6, ref nRetPoints));
        AssertLevels(fVolts);

        nint hEvent = USB3200_EVENT_Create();
        param.nSampleMode = USB3200_AI_SAMPMODE_CONTINUOUS;
        param.nPointsPerChan = 100;
        param.fSampleRate = 1000;
        // Passing the event makes the continuous read signal it. 100 points per channel at a rate
        // of 1000 gives a segment time to fill well before the 2000 ms wait, where 0 means the
        // event was signalled.
        Assert.True(USB3200_AI_InitParam(hDevice, ref param, hEvent));
        Assert.True(USB3200_AI_Start(hDevice));
        Assert.Equal(0, WaitForSingleObject(hEvent, 2000));
        Assert.True(USB3200_AI_Stop(hDevice));
        var status = new USB3200_AI_STATUS();
        Assert.True(USB3200_AI_GetStatus(hDevice, ref status));
        // At least one segment must be readable, and no more than were sampled.
        Assert.InRange(status.nReadableSegments, 1u, status.nSampledSegments);
        ushort[] nSegment = new ushort[300];
        // Returns a status code, with 0 for success. It reads one segment of 300 points, which is
        // 100 points for each of the 3 channels.
        Assert.Equal(0u, USB3200_AI_ContReadChannels(hDevice, nSegment, 300, ref nRetPoints));
        Assert.Equal(300u, nRetPoints);
        // The levels are constant, so the last scan of the segment holds the same codes as the
        // first on-demand scan.
        Assert.Equal(nCodes[..3], nSegment[297..]);
        Assert.True(USB3200_AI_ClearBuffer(hDevice));
        // Once the buffer is cleared, nothing is readable, so the read reports
        // ERROR_NO_READABLE_SEGMENTS.
        Assert.Equal(ERROR_NO_READABLE_SEGMENTS, USB3200_AI_ContReadChannels(hDevice, nSegment, 300, ref nRetPoints));
        Assert.True(USB3200_AI_Release(hDevice));
        Assert.True(USB3200_EVENT_Release(hEvent));
    }

    [Fact]
    public void CountsEdgesWhileStartedAndHoldsTheCountWhenStopped()
    {
        nint hDevice = USB3200_DEV_Create(0, false);
        var rising = new USB3200_CTR_PARAM { nPulseDir = USB3200_CTR_PULSEDIR_RISING, bInitReset = 1 };
        var change = new USB3200_CTR_PARAM { nPulseDir = USB3200_CTR_PULSEDIR_CHANGE, bInitReset = 1 };
        // Counter 9 must be refused.
        Assert.False(USB3200_CTR_InitParam(hDevice, 9, ref rising));
        Assert.True(USB3200_CTR_InitParam(hDevice, 0, ref rising));
        Assert.True(USB3200_CTR_InitParam(hDevice, 1, ref change));
        Assert.True(USB3200_CTR_Start(hDevice, 0));
        Assert.True(USB3200_CTR_Start(hDevice, 1));
        // 200000 µs, or 0.2 s, of counting.
        Assert.True(USB3200_AUX_DelayTime(200000));
        Assert.True(USB3200_CTR_Stop(hDevice, 0));
        Assert.True(USB3200_CTR_Stop(hDevice, 1));

        uint nRising = 0, nChange = 0, nLater = 0;
        Assert.True(USB3200_CTR_ReadChannel(hDevice, 0, ref nRising));
        Assert.True(USB3200_CTR_ReadChannel(hDevice, 1, ref nChange));
        // At least 10 rising edges are expected in that time.
        Assert.InRange(nRising, 10u, uint.MaxValue);
        // The change counter sees both edges, so it should count about twice the rising count.
        // Integer arithmetic gives a window of 190 to 210 for 100 rising edges.
        Assert.InRange(nChange, nRising * 19 / 10, nRising * 21 / 10);
        Assert.True(USB3200_AUX_DelayTime(20000));
        Assert.True(USB3200_CTR_ReadChannel(hDevice, 0, ref nLater));
        // The count 20 ms after Stop must be unchanged.
        Assert.Equal(nRising, nLater);
        Assert.True(USB3200_CTR_Release(hDevice, 0));
        Assert.True(USB3200_CTR_Release(hDevice, 1));
    }

    [Fact]
    public void DrivesTheOutputLinesAndReadsTheInputLinesAsZero()
    {
        nint hDevice = USB3200_DEV_Create(0, false);
        var param = new USB3200_DIO_PARAM { bOutputEn = new byte[] { 1, 1, 0, 1 } };
        var got = new USB3200_DIO_PARAM { bOutputEn = new byte[USB3200_MAX_DIO_CHANNELS] };
        Assert.True(USB3200_DIO_InitParam(hDevice, 0, ref param));
        Assert.True(USB3200_DIO_GetParam(hDevice, 0, ref got));
        Assert.Equal(param.bOutputEn, got.bOutputEn);

        uint nPortData = 0;
        byte[] bLines = new byte[USB3200_MAX_DIO_CHANNELS];
        Assert.True(USB3200_DIO_WritePort(hDevice, 0, 0b1111, 0));
        Assert.True(USB3200_DIO_ReadPort(hDevice, 0, ref nPortData, bLines));
        Assert.Equal(0b1011u, nPortData);
        Assert.Equal(new byte[] { 1, 1, 0, 1 }, bLines);
        // The array is pinned so that its address stays fixed during the call.
        var pin = GCHandle.Alloc(new byte[] { 0, 1, 1, 0 }, GCHandleType.Pinned);
        Assert.True(USB3200_DIO_WritePort(hDevice, 0, 0b1111, pin.AddrOfPinnedObject()));
        pin.Free();
        Assert.True(USB3200_DIO_ReadPort(hDevice, 0, ref nPortData, bLines));
        Assert.Equal(0b0010u, nPortData);

        byte bLine = 0;
        Assert.True(USB3200_DIO_WriteLine(hDevice, 0, 3, 1));
        Assert.True(USB3200_DIO_ReadLine(hDevice, 0, 3, ref bLine));
        Assert.Equal(1, bLine);
        Assert.False(USB3200_DIO_WriteLine(hDevice, 0, 2, 1));
        Assert.True(USB3200_DIO_Release(0, hDevice));
    }

    [Fact]
    public void WritesSeeksAndReadsAFile()
    {
        // A unique temporary name means the file does not exist at first.
        string strFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var pin = GCHandle.Alloc(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, GCHandleType.Pinned);
        byte[] bRead = new byte[3];
        var pinRead = GCHandle.Alloc(bRead, GCHandleType.Pinned);
        try
        {
            // OPEN_EXISTING on a missing file gives -1.
            Assert.Equal(-1, USB3200_FILE_Create(strFile, USB3200_FILE_OPTMODE_OPEN_EXISTING));
            IntPtr hFile = USB3200_FILE_Create(strFile, USB3200_FILE_OPTMODE_CREATE_NEW);
            Assert.Equal(8u, USB3200_FILE_Write(hFile, pin.AddrOfPinnedObject(), 8));
            Assert.Equal(8ul, USB3200_FILE_GetLength(hFile));
            // Seeking -3 from the end of 8 bytes lands on offset 5, so the read returns 6, 7 and
            // 8.
            Assert.True(USB3200_FILE_SetOffset(hFile, -3, USB3200_FILE_BASEMODE_END));
            Assert.Equal(3u, USB3200_FILE_Read(hFile, pinRead.AddrOfPinnedObject(), 3));
            Assert.Equal(new byte[] { 6, 7, 8 }, bRead);
            Assert.True(USB3200_FILE_Release(hFile));

            // CREATE_NEW fails on an existing file, while CREATE_ALWAYS empties it to length 0.
            Assert.Equal(-1, USB3200_FILE_Create(strFile, USB3200_FILE_OPTMODE_CREATE_NEW));
            hFile = USB3200_FILE_Create(strFile, USB3200_FILE_OPTMODE_CREATE_ALWAYS);
            Assert.Equal(0ul, USB3200_FILE_GetLength(hFile));
            Assert.True(USB3200_FILE_Release(hFile));
            Assert.InRange(USB3200_FILE_GetDiskFreeBytes(strFile), 1ul, ulong.MaxValue);
        }
        finally
        {
            // Runs even when an assertion fails, so the handles are freed and the file is removed.
            pin.Free();
            pinRead.Free();
            File.Delete(strFile);
        }
    }

    [Fact]
    public void DelaysTheMicrosecondsGiven()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.True(USB3200_AUX_DelayTime(50000));
        // 50000 µs must take at least 50 ms. 5000 ms is a loose upper bound.
        Assert.InRange(watch.ElapsedMilliseconds, 50, 5000);
    }
}
