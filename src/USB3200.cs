using System.Runtime.InteropServices;

namespace Sys
{

    public class USB3200
    {
            // Instruction Code
        public const int USB3200_MAX_AI_CHANNELS = 8;
        /// <summary>
        /// Sizes the by-value arrays in the structs below, so the native layout depends on these
        /// two values.
        /// </summary>
        public const int USB3200_MAX_DIO_CHANNELS = 4;
        /// <summary>
        /// A gain code n selects an amplification of 1 &lt;&lt; n, so code 3 gives 8.
        /// </summary>
        public const int USB3200_AI_SAMPGAIN_1MULT = 0;
        public const int USB3200_AI_SAMPGAIN_2MULT = 1;
        public const int USB3200_AI_SAMPGAIN_4MULT = 2;
        public const int USB3200_AI_SAMPGAIN_8MULT = 3;
        public const int USB3200_AI_REFGND_RSE = 0;
        public const int USB3200_AI_REFGND_NRSE = 1;
        public const int USB3200_AI_REFGND_DIFF = 2;
        public const int USB3200_AI_SAMPMODE_ONE_DEMAND = 0;
        public const int USB3200_AI_SAMPMODE_CONTINUOUS = 1;
        public const int USB3200_AI_TRIGTYPE_EDGE = 0;
        public const int USB3200_AI_TRIGTYPE_LEVEL = 1;
        public const int USB3200_AI_TRIGDIR_FALLING = 0;
        public const int USB3200_AI_TRIGDIR_RISING = 1;
        public const int USB3200_AI_TRIGDIR_CHANGE = 2;
        /// <summary>
        /// Range codes. For example, N10_P10V spans -10 V to +10 V, giving an amplitude of 20 V and
        /// a half amplitude of 10 V.
        /// </summary>
        public const int USB3200_AI_SAMPRANGE_N10_P10V = 0;
        public const int USB3200_AI_SAMPRANGE_N5_P5V = 1;
        public const int USB3200_AI_SAMPRANGE_N2D5_P2D5V = 2;
        public const int USB3200_AI_SAMPRANGE_0_P10V = 3;
        public const int USB3200_AI_CLKSRC_LOCAL = 0;
        public const int USB3200_AI_CLKSRC_CLKIN = 1;
        public const int USB3200_AI_POLAR_BIPOLAR = 0;
        public const int USB3200_AI_POLAR_UNIPOLAR = 1;
        public const int USB3200_CTR_PULSEDIR_FALLING = 0;
        public const int USB3200_CTR_PULSEDIR_RISING = 1;
        public const int USB3200_CTR_PULSEDIR_CHANGE = 2;
        /// <summary>
        /// Returned as a uint by the continuous read calls, not as a bool, so compare the result
        /// against these codes.
        /// </summary>
        public const uint ERROR_NO_READABLE_SEGMENTS = 0xE00A0001;	// No readable segments.
        public const uint ERROR_SAMPLE_TASK_FAIL = 0xE00A0002;	// The sample task corrupt.
        public const uint ERROR_RATE_OVER_RANGE = 0xE00A0003;	// The transfer rate is too high to work in normal.

        // Function Declare
        [DllImport("USB3200.DLL")]
        public static extern nint USB3200_DEV_Create(uint nDeviceIdx, bool bUsePhysIdx);
        [DllImport("USB3200.DLL")]
        public static extern uint USB3200_DEV_GetCount();
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_DEV_GetSpeed(nint hDevice, ref uint pSpeed);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_DEV_GetCurrentIdx(nint hDevice, ref uint pLgcIdx, ref uint pPhysIdx);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_DEV_Release(nint hDevice);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_InitParam(nint hDevice, ref USB3200_AI_PARAM pAIParam, nint hEvent);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_Start(nint hDevice);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_SetForceTrig(nint hDevice);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_GetStatus(nint hDevice, ref USB3200_AI_STATUS pAIStatus);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_ClearBuffer(nint hDevice);
        [DllImport("USB3200.DLL")]
        public static extern uint USB3200_AI_ContReadChannelsV(nint hDevice, double[] pVoltBuffer, uint nSizePoints, ref uint pRetPoints);
        [DllImport("USB3200.DLL")]
        public static extern uint USB3200_AI_ContReadChannels(nint hDevice, ushort[] pCodeBuffer, uint nSizePoints, ref uint pRetPoints);
        /// <summary>
        /// Takes a ref double rather than an array. Pass a ref to the first element of a buffer
        /// that holds at least nSizePoints values.
        /// </summary>
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_OneReadChannelsV(nint hDevice, ref double pVoltBuffer, uint nSizePoints, ref uint pRetPoints);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_OneReadChannels(nint hDevice, ushort[] pCodeBuffer, uint nSizePoints, ref uint pRetPoints);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_Stop(nint hDevice);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_Release(nint hDevice);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_SOneReadChannelsV(nint hDevice, double[] pVoltBuffer, uint nSizePoints, ref uint pRetPoints);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_VoltScale(nint hDevice, uint nSampleRange, uint nSampleGain, ref double pVoltBuffer, ref ushort pCodeBuffer, uint nSizePoints, ref uint pRetPoints);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_GetMainInfo(nint hDevice, ref USB3200_AI_MAIN_INFO pMainInfo);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_GetRangeInfo(nint hDevice, uint nChannel, uint nSampleRange, ref USB3200_AI_SAMP_RANGE_INFO pRangeInfo);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_GetGainInfo(nint hDevice, uint nChannel, uint nSampleGain, ref USB3200_AI_SAMP_GAIN_INFO pGainInfo);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_GetRateInfo(nint hDevice, ref USB3200_AI_SAMP_RATE_INFO pRateInfo);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_VerifyParam(nint hDevice, ref USB3200_AI_PARAM pAIParam);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_LoadParam(nint hDevice, ref USB3200_AI_PARAM pAIParam);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_SaveParam(nint hDevice, ref USB3200_AI_PARAM pAIParam);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_AI_ResetParam(nint hDevice, ref USB3200_AI_PARAM pAIParam);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_CTR_InitParam(nint hDevice, uint nChannel, ref USB3200_CTR_PARAM pCTRParam);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_CTR_Start(nint hDevice, uint nChannel);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_CTR_ReadChannel(nint hDevice, uint nChannel, ref uint pCountVal);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_CTR_Stop(nint hDevice, uint nChannel);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_CTR_Release(nint hDevice, uint nChannel);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_DIO_InitParam(nint hDevice, uint nPort, ref USB3200_DIO_PARAM pDIOParam);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_DIO_GetParam(nint hDevice, uint nPort, ref USB3200_DIO_PARAM pDIOParam);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_DIO_ReadPort(nint hDevice, uint nPort, ref uint pPortData, byte[] bLineDataBuf);
        /// <summary>
        /// Unlike ReadPort, the line buffer here is a raw pointer, so pass zero or memory you have
        /// pinned yourself.
        /// </summary>
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_DIO_WritePort(nint hDevice, uint nPort, uint nPortData, nint bLineDataBuf);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_DIO_ReadLine(nint hDevice, uint nPort, uint nLine, ref byte pLineData);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_DIO_WriteLine(nint hDevice, uint nPort, uint nLine, byte bLineData);
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_DIO_Release(uint nPort, nint hDevice);
        [DllImport("USB3200.DLL")]
        public static extern nint USB3200_EVENT_Create();
        [DllImport("USB3200.DLL")]
        public static extern bool USB3200_EVENT_Release(nint hEvent);

        // Structure Define
        public struct USB3200_AI_CH_PARAM
        {
	        public uint nChannel;		// The channel to be sampled or be triggered
	        public uint nSampleGain;	// The sample gain code
	        public uint nRefGround;		// Reference ground mode code
	        public uint nReserved0;		// Unused, must be 0
        }

        public struct USB3200_AI_MAIN_INFO
        {
	        public uint nChannelCount;	        // Channel numbers
	        public uint nSampRangeCount;		// Sample range count
	        public uint nSampGainCount;		    // Sample gain count
	        public uint nCouplingCount;		    // Input coupling count
	        public uint nImpedanceCount;		// Input impedance count
	        public uint nDepthOfMemory;		    // On-board memory size
	        public uint nSampResolution;		// Sample resolution
	        public uint nSampCodeCount;		    // Sample code count
	        public uint nTrigLvlResolution;		// Trigger level resolution
	        public uint nTrigLvlCodeCount;		// Trigger level code count
	        public uint nReserved0;			    // Unused, must be 0
	        public uint nReserved1;			    // Unused, must be 0
        }

        /// <summary>
        /// Field order and sizes must match the native structure exactly; moving or retyping any
        /// field shifts everything after it. The two uints before fSampleRate fill 8 bytes, so the
        /// double stays 8-byte aligned. A default instance has every reserved field at 0 but
        /// CHParam set to null.
        /// </summary>
        public struct USB3200_AI_PARAM
        {
	        public uint nSampleMode;    		// Sampling Mode
	        public uint nPointsPerChan;		    // Points to sample for each channel
	        public double fSampleRate;	    	// Sample rate
	        public uint nSampChanCount;		    // Channel count to be sampled
	        public uint nReserved0;			    // Unused, must be 0
	        /// <summary>
	        /// Before passing the struct by ref, allocate this array with exactly
	        /// USB3200_MAX_AI_CHANNELS entries. The marshaler copies a fixed count, and a null or
	        /// shorter array cannot fill it. Only the first nSampChanCount entries describe sampled
	        /// channels.
	        /// </summary>
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = USB3200_MAX_AI_CHANNELS)]
            public USB3200_AI_CH_PARAM[] CHParam;
            public uint nGroupLoops;		    // The repeat counter for burst transfer mode
	        public uint nGroupInterval;		    // The interval time from the end of the current cycle to the start of the next cycle, unit : micro second.
	        public uint bDTriggerEn;		    // Digital trigger(ExtTrig) enable
	        public uint nDTriggerType;		    // Digital trigger type
	        public uint nDTriggerDir;		    // Digital trigger direction
	        public uint bATriggerEn;		    // Analoy trigger intrenal(ATR) enable
	        public uint nATriggerType;		    // Analoy trigger type
	        public uint nATriggerDir;		    // Analoy trigger direction
	        public uint nATrigChannel;		    // Analog trigger internal Channel
	        /// <summary>
	        /// A float, not a double, so it occupies 4 bytes in the layout.
	        /// </summary>
	        public float fTriggerLevel;	    	// Analog trigger internal level
	        public uint nTriggerSens;		    // Analog trigger sensitivity
	        public uint nSampleRange;   		// Sample range code
	        public uint nClockSource;		    // Clock Source
	        public uint bClockOutput;		    // Clock output enable
	        public uint nReserved1;		    	// Unused, must be 0
            public uint nReserved2;		    	// Unused, must be 0
            public uint nReserved3;		    	// Unused, must be 0
            public uint nReserved4;		    	// Unused, must be 0
        }

        /// <summary>
        /// The uint plus the reserved uint pad fAmpFactor to an 8-byte boundary.
        /// </summary>
        public struct USB3200_AI_SAMP_GAIN_INFO
        {
	        public uint nSampleGain;		    // Sample gain code value
	        public uint nReserved0;		    	// Unused, must be 0
	        public double fAmpFactor;		    // Amplification factor of sample gain
            public uint nReserved1;		    	// Unused, must be 0
            public uint nReserved2;		    	// Unused, must be 0
        }

        /// <summary>
        /// The reserved uint after nSampleRange aligns the following doubles to 8 bytes.
        /// </summary>
        public struct USB3200_AI_SAMP_RANGE_INFO
        {
	        public uint nSampleRange;		// Sample range code value
	        public uint nReserved0;		    // Unused, must be 0
	        public double fMaxVolt;		    // Maximum Voltage
	        public double fMinVolt;		    // Minimum Voltage
	        public double fAmplitude;		// Amplitude Voltage (Max - Min)
	        public double fHalfOfAmp;		// Half of Amplitude Voltage
	        public double fCodeWidth;		// Width of each sample code
	        public uint nPolarity;		    // Range polarity type
            public uint nReserved1;		    // Unused, must be 0
        }

        public struct USB3200_AI_SAMP_RATE_INFO
        {
	        public double fMaxRate;		    // Maximum Rate
	        public double fMinRate;		    // Minimum Rate
            public double fTimerBase;		// Involved timer base, for calculate timer power and register value
            /// <summary>
            /// Sets how fTimerBase combines with divider values when working out a rate.
            /// </summary>
            public uint nDivideMode;	    // Divide mode, 0 - sum, 1 - product
            public uint nReserved0;		    // Unused, must be 0
            public uint nReserved1;		    // Unused, must be 0
            public uint nReserved2;		    // Unused, must be 0
        }

        public struct USB3200_AI_STATUS
        {
	        public uint bSampling;		    // 0 - no sampling task in proccess
	        public uint bTriggered;		    // 0 - not triggered, effect in pre-trig mode
	        public uint nSampTaskState;		// Sampling task state
	        /// <summary>
	        /// Declared as uint, so the -1 value arrives as uint.MaxValue (0xFFFFFFFF). Compare
	        /// against that, not against -1.
	        /// </summary>
	        public uint nReadableSegments; // The number of readable segments, -1 means all segments are readable.
	        public uint nMaxReadableSegs;	// The max readable segments
	        public uint nSampledSegments;	// The number of sampled segments
	        public uint nUsableSegments;	// The number of usable segments
	        public uint nHardOverflowCnt;	// The count of hardware buffer overflow
	        public uint nSoftOverflowCnt;	// The count of buffer overflow in library
	        /// <summary>
	        /// Compare these counters between two GetStatus calls to see whether data was lost in
	        /// the meantime.
	        /// </summary>
	        public uint nTransRate;		    // Transfer rate, unit - KB/second
	        public uint nReserved0;		    // Unused, must be 0
	        public uint nReserved1;		    // Unused, must be 0
        }

        public struct USB3200_CTR_PARAM
        {
	        public uint nPulseDir;		// Counter direction
	        public uint bInitReset;     // Initial Reset Counter Enable
	        public uint bFullReset;		// Reset counter when full value
            public uint nReserved0;		// Unused, must be 0
            public uint nReserved1;		// Unused, must be 0
            public uint nReserved2;		// Unused, must be 0
        }

        public struct USB3200_DIO_PARAM
        {
	        /// <summary>
	        /// Exactly USB3200_MAX_DIO_CHANNELS bytes, one per line. The array must be allocated at
	        /// that length before it is passed by ref.
	        /// </summary>
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = USB3200_MAX_DIO_CHANNELS)]
	        public byte[] bOutputEn;		// Bit 1 - output
	        public uint nReserved0;		// Unused, must be 0
            public uint nReserved1;		// Unused, must be 0
            public uint nReserved2;		// Unused, must be 0
        }
    }
}
