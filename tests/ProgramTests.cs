/*
 * Runs the built program as a child process, with its own simulated cards and levels set through
 * environment variables, and checks what it prints. One test reads the first voltage line and then
 * ends the program with a key. The other checks the message shown when there is no card.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Sys;
using Xunit;

public class ProgramTests
{
    static Process Start(string strCards, string strLevels)
    {
        // Runs the assembly that holds USB3200 through dotnet. Standard input is redirected so the
        // test can send a key.
        var info = new ProcessStartInfo("dotnet", typeof(USB3200).Assembly.Location)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        info.Environment["USB3200_STUB_CARDS"] = strCards;
        info.Environment["USB3200_STUB_AI"] = strLevels;
        return Process.Start(info);
    }

    [Fact]
    public void PrintsEachChannelsVoltageUntilAKeyIsPressed()
    {
        double[] fLevels = { 1.5, -2.25, 7, 0, 0, 0, 0, -9.5 };
        // Empty entries in the level list are expected to read as 0 V.
        using var program = Start("1", "1.5,-2.25,7,,,,,-9.5");
        string strLine;
        // Skips the lines that start with "Sampling" up to the first line of voltages.
        while ((strLine = program.StandardOutput.ReadLine()).StartsWith("Sampling")) { }
        double[] fVolts = strLine.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.Parse(s, CultureInfo.CurrentCulture)).ToArray();
        // The line holds one value for each AI channel.
        Assert.Equal(USB3200.USB3200_MAX_AI_CHANNELS, fVolts.Length);
        for (int i = 0; i < fLevels.Length; i++) Assert.Equal(fLevels[i], fVolts[i], 0.01);

        program.StandardInput.Write('q');
        // Flushing sends the 'q' right away, so the program can exit within the 5000 ms wait.
        program.StandardInput.Flush();
        Assert.True(program.WaitForExit(5000));
    }

    [Fact]
    public void SaysSoWhenNoCardIsPluggedIn()
    {
        using var program = Start("0", "");
        Assert.Equal("No card could be opened.", program.StandardOutput.ReadLine());
        Assert.True(program.WaitForExit(5000));
    }
}
