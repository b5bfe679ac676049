/*
 * Runs the built console program as a child dotnet process against copies of test data in
 * throwaway temp folders, then checks its printed output and exit code. NewFolderWithData prepares
 * a folder and RunProgram starts the program there, reads its output and deletes the folder. Each
 * run therefore needs a fresh folder, made just before the call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CAPISample_VB.Tests
{
    public class ProgramTests
    {
        // a new temporary folder holding the test data: format files 001.fmt, 002.fmt,
        // a two-page tif (pages.tif) and a jpg (page.jpg)
        private static string NewFolderWithData()
        {
            // CreateTempSubdirectory gives a unique folder on every call, so tests running in
            // parallel never share files.
            string folder = Directory.CreateTempSubdirectory("CApiSample_VB").FullName;
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
            {
                // File.Copy does not overwrite, so a duplicate name would throw; the fresh folder
                // rules that out.
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            return folder;
        }

        // runs the built program in folder, the way a user runs it, with the stand-in for
        // idrcform64.dll on LD_LIBRARY_PATH, and returns its output with line ends as "\n"
        private static string RunProgram(string folder, out int exitCode, params string[] cmdArgs)
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the output directory until it finds the folder holding the solution
            // file; if there is none, GetDirectoryName eventually returns null and Path.Combine
            // throws.
            while (!File.Exists(Path.Combine(root, "CApiSample_VB.slnx")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            // On Linux the program's shared library is resolved from this directory.
            info.Environment["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs", "idrcform64");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CApiSample_VB.dll"));
            foreach (string arg in cmdArgs)
            {
                info.ArgumentList.Add(arg);
            }
            using (var proc = Process.Start(info))
            {
                // Reading all output before WaitForExit avoids a deadlock when the child fills the
                // pipe buffer.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                exitCode = proc.ExitCode;
                // The folder is deleted after the process exits, so the caller's folder no longer
                // exists once this returns.
                Directory.Delete(folder, true);
                // Normalising line ends lets the assertions use "\n" on every platform.
                return output.Replace("\r\n", "\n");
            }
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            // An empty folder is enough, because with no arguments the program only prints its
            // usage text.
            string output = RunProgram(Directory.CreateTempSubdirectory("CApiSample_VB").FullName, out int exitCode);
            Assert.Equal(0, exitCode);
            Assert.StartsWith("使用方法：XXX.exe 001.fmt [002.fmt ...]\n機    能：jpgやtifファイルをフォーマット(001.fmt, 002.fmt)に従って\n", output);
            Assert.Contains("画像ファイル名はimage.txtに格納しておく必要がある", output);
        }

        [Fact]
        public void RecognisesEveryPageWithItsBestFormat()
        {
            string folder = NewFolderWithData();
            // missing.tif shows that an unreadable entry is skipped without output; pages.tif has
            // two pages, so three page headers are expected in total.
            File.WriteAllLines(Path.Combine(folder, "image.txt"), new[] { "pages.tif", "missing.tif", "page.jpg" });
            string output = RunProgram(folder, out int exitCode, "001.fmt", "002.fmt");
            Assert.Equal(0, exitCode);
            Assert.Contains("フォーマットファイル数：2\n", output);
            Assert.Equal(3, Regex.Matches(output, "-----.+ページ-----").Count);
            Assert.DoesNotContain("missing.tif", output);
            Assert.DoesNotContain("pages.tifの3ページ", output);
            Assert.Contains("-----pages.tifの1ページ-----\n1番目のフォーマットがマッチ\nfield(0):INVOICE 2026\nfield(1):TOTAL 4800\n", output);
            // Matches is used because the deskew angle varies, so the angle is checked with a
            // number pattern.
            Assert.Matches("-----pages.tifの2ページ-----\n-?[0-9.]+度の傾き補正を行いました\n自動回転を行いました\\(2\\)\n1番目のフォーマットがマッチ\nfield\\(0\\):ORDER 7315\nfield\\(1\\):SHIP TO KYOTO\n", output);
            Assert.Contains("-----page.jpgの1ページ-----\n2番目のフォーマットがマッチ\nfield(0):NAME TANAKA\nfield(1):DATE 12 10\n", output);
            Assert.EndsWith("\n終了\n", output);
        }

        [Fact]
        public void FormatFileThatDoesNotExistStopsTheProgram()
        {
            string output = RunProgram(NewFolderWithData(), out _, "001.fmt", "nothere.fmt");
            Assert.Contains("IDRCAddFormatFile エラー(nothere.fmt)", output);
            // The missing final line shows that the program stopped before processing any images.
            Assert.DoesNotContain("終了", output);
        }

        [Fact]
        public void MissingImageListIsReported()
        {
            string output = RunProgram(NewFolderWithData(), out _, "001.fmt");
            // No image.txt is written, so the program reports that it could not read it.
            Assert.Contains("The file could not be read:", output);
        }
    }
}
