using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CAPISample_VB.Tests
{
    public class ProgramTests
    {
        // runs the built program in a new temporary folder, the way a user runs it, and returns its output
        private static string RunProgram(out int exitCode, params string[] cmdArgs)
        {
            string folder = Directory.CreateTempSubdirectory("CApiSample_VB").FullName;
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CApiSample_VB.dll"));
            foreach (string arg in cmdArgs)
            {
                info.ArgumentList.Add(arg);
            }
            using (var proc = Process.Start(info))
            {
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                exitCode = proc.ExitCode;
                return output;
            }
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            string output = RunProgram(out int exitCode);
            Assert.Equal(0, exitCode);
            Assert.StartsWith("使用方法：XXX.exe 001.fmt [002.fmt ...]\n機    能：jpgやtifファイルをフォーマット(001.fmt, 002.fmt)に従って\n", output);
            Assert.Contains("画像ファイル名はimage.txtに格納しておく必要がある", output);
        }
    }
}
