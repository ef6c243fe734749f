using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VAFSPatcher;
using Xunit;

namespace Patcher.Tests
{
    // Each test lays out a small game folder in the test assembly's own folder, where the form
    // looks for GR.067 and PatchData/, and clicks the real form's button.
    public class PatcherFormTests : IDisposable
    {
        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string ArchivePath = Path.Combine(BaseDir, "GR.067");
        static readonly string PatchDir = Path.Combine(BaseDir, "PatchData");

        public PatcherFormTests() { Dispose(); }

        public void Dispose()
        {
            foreach (var suffix in new[] { "", ".bak", ".tmp" }) File.Delete(ArchivePath + suffix);
            if (Directory.Exists(PatchDir)) Directory.Delete(PatchDir, true);
        }

        // A 20-byte header whose last four bytes give where entry data begins, one uint32 end
        // offset per entry, then the entries' bytes.
        static byte[] Archive(params string[] entries)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            uint offset = (uint)(20 + 4 * entries.Length);
            writer.Write(Encoding.ASCII.GetBytes("VAFS-TEST-HEADER"));
            writer.Write(offset);
            foreach (var entry in entries) writer.Write(offset += (uint)entry.Length);
            foreach (var entry in entries) writer.Write(Encoding.ASCII.GetBytes(entry));
            return stream.ToArray();
        }

        static void WritePatch(string name, string content)
        {
            Directory.CreateDirectory(PatchDir);
            File.WriteAllText(Path.Combine(PatchDir, name), content);
        }

        // Shows the form as Main builds it, clicks its button and pumps messages until the patch
        // thread has enabled the button again or marked it done, closing each message box it
        // opens. Returns the button, the log's text and how many boxes were closed.
        static Tuple<Button, string, int> Install()
        {
            using (var form = new PatcherForm())
            {
                form.Show();
                var button = form.Controls.OfType<Button>().Single();
                button.PerformClick();
                // A closed box can stay in the list for a moment, so each is closed and counted once.
                var closed = new HashSet<Form>();
                var clock = Stopwatch.StartNew();
                while (!button.Enabled && button.Text != "已完成" && clock.Elapsed.TotalSeconds < 30)
                {
                    Application.DoEvents();
                    Form[] open;
                    // The patch thread opens and closes its box while this reads the list; when
                    // the copy fails, the next pass reads the list again, and a box removed
                    // during the copy can leave a null in it.
                    try { open = Application.OpenForms.Cast<Form>().ToArray(); }
                    catch (InvalidOperationException) { continue; }
                    foreach (var box in open)
                    {
                        if (box == null || box == form || closed.Contains(box) || !box.IsHandleCreated || box.IsDisposed || !box.Visible) continue;
                        box.Invoke(new Action(box.Close));
                        closed.Add(box);
                    }
                }
                return Tuple.Create(button, form.Controls.OfType<TextBox>().Single().Text, closed.Count);
            }
        }

        [Fact]
        public void InstallReplacesNumberedEntriesAndKeepsBackup()
        {
            byte[] original = Archive("AAA", "BB", "", "CCCC", "DD");
            File.WriteAllBytes(ArchivePath, original);
            File.WriteAllText(ArchivePath + ".bak", "stale backup");
            WritePatch("0001.txt", "patch1");
            WritePatch("entry3.bin", "p");
            WritePatch("readme.txt", "no number");

            var result = Install();

            Assert.Equal(Archive("AAA", "patch1", "", "p", "DD"), File.ReadAllBytes(ArchivePath));
            Assert.Equal(original, File.ReadAllBytes(ArchivePath + ".bak"));
            Assert.False(File.Exists(ArchivePath + ".tmp"));
            Assert.Equal("已完成", result.Item1.Text);
            Assert.Equal(1, result.Item3);
        }

        [Theory]
        [InlineData(false, "1.txt", "错误：找不到文件 GR.067", 1)]
        [InlineData(true, null, "错误：找不到补丁文件夹 PatchData", 0)]
        [InlineData(true, "99999999999.txt", "开始分析补丁文件...\r\n错误：", 1)]
        public void FailedChecksLogErrorAndLeaveArchiveAlone(bool withArchive, string patchName, string error, int boxes)
        {
            byte[] original = Archive("AAA", "BB");
            if (withArchive) File.WriteAllBytes(ArchivePath, original);
            if (patchName != null) WritePatch(patchName, "patch");

            var result = Install();

            Assert.Contains(error, result.Item2);
            Assert.True(result.Item1.Enabled);
            Assert.Equal(boxes, result.Item3);
            Assert.False(File.Exists(ArchivePath + ".bak"));
            if (withArchive) Assert.Equal(original, File.ReadAllBytes(ArchivePath));
        }
    }
}
