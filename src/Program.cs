/*
 * Opens the first USB3200 card, sets up continuous sampling of all eight analog input channels,
 * and prints each channel's first voltage from every segment read until a key is pressed. Main
 * fills the static AIParam and passes it, with an auto-reset event, to the driver. It then starts
 * and force-triggers the task. The driver signals that event, and the loop waits on it before each
 * read. A setup failure releases the AI task and device before returning, and a normal exit stops
 * the task before releasing both.
 */
using System;
using System.Runtime.InteropServices;

namespace Sys
{

    class Program
    {
        /// <summary>
        /// WaitForSingleObject returns this value when the event was signalled rather than timed
        /// out.
        /// </summary>
        public const int WAIT_OBJECT_0 = 0;

        [DllImport("msvcrt.dll")]
        public static extern int _getch();
        [DllImport("msvcrt.dll")]
        public static extern int _kbhit();
        [DllImport("Kernel32.dll")]
        public static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
        [DllImport("Kernel32.dll")]
        public static extern IntPtr CreateEvent(string lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        /// <summary>
        /// Filled in Main and passed by reference to the driver's InitParam.
        /// </summary>
        public static USB3200.USB3200_AI_PARAM AIParam;
        public static USB3200.USB3200_AI_STATUS AIStatus;

        static void Main(string[] args)
        {
            nint hDevice = USB3200.USB3200_DEV_Create(0, false);
            // The driver returns -1 as the handle when no card could be opened.
            if (hDevice == -1)
            {
                Console.WriteLine("No card could be opened.");
                return;
            }

            // Continuous sampling of every channel in order: 4 segments a second
            AIParam.nSampleMode = USB3200.USB3200_AI_SAMPMODE_CONTINUOUS;
            AIParam.nPointsPerChan = 1000;
            AIParam.fSampleRate = 4000;
            AIParam.nSampChanCount = USB3200.USB3200_MAX_AI_CHANNELS;
            // Sized to the full eight entries because the struct marshals CHParam as a
            // fixed-length array of that size.
            AIParam.CHParam = new USB3200.USB3200_AI_CH_PARAM[USB3200.USB3200_MAX_AI_CHANNELS];
            for (uint nChannel = 0; nChannel < AIParam.nSampChanCount; nChannel++)
            {
                AIParam.CHParam[nChannel].nChannel = nChannel;
                AIParam.CHParam[nChannel].nSampleGain = USB3200.USB3200_AI_SAMPGAIN_1MULT;
                AIParam.CHParam[nChannel].nRefGround = USB3200.USB3200_AI_REFGND_RSE;
            }
            AIParam.nSampleRange = USB3200.USB3200_AI_SAMPRANGE_N10_P10V;
            AIParam.nClockSource = USB3200.USB3200_AI_CLKSRC_LOCAL;

            // Auto-reset and initially unsignalled, so each successful wait consumes one signal
            // from the driver.
            IntPtr hEvent = CreateEvent(null, false, false, null);
            string strFailed = null;
            // The else-if chain stops at the first failing call and keeps its name for the
            // message.
            if (!USB3200.USB3200_AI_InitParam(hDevice, ref AIParam, hEvent)) strFailed = "USB3200_AI_InitParam";
            else if (!USB3200.USB3200_AI_Start(hDevice)) strFailed = "USB3200_AI_Start";
            else if (!USB3200.USB3200_AI_SetForceTrig(hDevice)) strFailed = "USB3200_AI_SetForceTrig";
            if (strFailed != null)
            {
                Console.WriteLine(strFailed + " failed.");
                USB3200.USB3200_AI_Release(hDevice);
                USB3200.USB3200_DEV_Release(hDevice);
                return;
            }

            Console.WriteLine("Sampling, press any key to stop.");
            // Holds one segment of all channels: 1000 points × 8 channels = 8000 values.
            double[] fVoltBuffer = new double[AIParam.nPointsPerChan * AIParam.nSampChanCount];
            uint nRetPoints = 0;
            while (_kbhit() == 0)
            {
                // The one-second timeout lets the loop recheck the keyboard even when no data
                // arrives.
                if (WaitForSingleObject(hEvent, 1000) != WAIT_OBJECT_0) continue;
                USB3200.USB3200_AI_GetStatus(hDevice, ref AIStatus);
                uint nResult = USB3200.USB3200_AI_ContReadChannelsV(hDevice, fVoltBuffer, (uint)fVoltBuffer.Length, ref nRetPoints);
                // Result codes other than these three fall through, and the buffer is printed.
                if (nResult == USB3200.ERROR_NO_READABLE_SEGMENTS) continue;
                if (nResult == USB3200.ERROR_SAMPLE_TASK_FAIL || nResult == USB3200.ERROR_RATE_OVER_RANGE)
                {
                    Console.WriteLine("USB3200_AI_ContReadChannelsV failed: 0x{0:X8}", nResult);
                    break;
                }
                // The points are interleaved by channel, so the first nSampChanCount are each channel's first point
                for (int nChannel = 0; nChannel < AIParam.nSampChanCount; nChannel++)
                    Console.Write("{0,9:F4}", fVoltBuffer[nChannel]);
                Console.WriteLine();
            }
            // Consumes the key that ended the loop; after a break, it waits for a key press.
            _getch();

            // Stops the task before releasing the AI resources and then the device, reversing the
            // setup order.
            USB3200.USB3200_AI_Stop(hDevice);
            USB3200.USB3200_AI_Release(hDevice);
            USB3200.USB3200_DEV_Release(hDevice);
        }
    }
}
