/*
 * Installs a patch by rebuilding the archive named by TargetArchiveName next to the executable,
 * swapping in replacement files from the PatchData folder. A click on the start button runs
 * RunPatch on a background thread. RunPatch maps patch files to entry indices and streams the
 * archive into a temporary file, substituting patched entries as it goes. It then rewrites the
 * index and swaps the files, keeping the original as a .bak. Log and UpdateStatus carry progress
 * back to the form's controls, and the start button's enabled state is what prevents overlapping
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Text.RegularExpressions;

namespace VAFSPatcher
{
    public class PatcherForm : Form
    {
        /// <summary>
        /// Both the archive and the patch folder are resolved against the executable's base
        /// directory, not the current working directory.
        /// </summary>
        private const string TargetArchiveName = "GR.067";
        private const string PatchDirName = "PatchData";
        
        private Button btnStart;
        private ProgressBar progressBar;
        private Label lblStatus;
        private TextBox txtLog;

        public PatcherForm()
        {
            // UI Setup
            this.Text = "汉化补丁安装程序";
            this.Size = new Size(400, 300);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            var lblTitle = new Label { Text = "VAFS 游戏汉化补丁", Location = new Point(20, 20), AutoSize = true, Font = new Font("Microsoft YaHei", 12, FontStyle.Bold) };
            this.Controls.Add(lblTitle);

            lblStatus = new Label { Text = "请确保本程序在游戏根目录下运行。", Location = new Point(20, 50), AutoSize = true, ForeColor = Color.Gray };
            this.Controls.Add(lblStatus);

            btnStart = new Button { Text = "开始安装 (Install)", Location = new Point(20, 80), Size = new Size(340, 40), BackColor = Color.LightSkyBlue };
            btnStart.Click += BtnStart_Click;
            this.Controls.Add(btnStart);

            progressBar = new ProgressBar { Location = new Point(20, 130), Size = new Size(340, 20) };
            this.Controls.Add(progressBar);

            txtLog = new TextBox { Location = new Point(20, 160), Size = new Size(340, 90), Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, BackColor = Color.White };
            this.Controls.Add(txtLog);
        }

        private void Log(string msg)
        {
            // Called from the patch thread, Invoke re-enters this same method on the UI thread and
            // waits for it, so log lines keep their order.
            if (InvokeRequired) { Invoke(new Action<string>(Log), msg); return; }
            txtLog.AppendText(msg + "\r\n");
        }

        private void UpdateStatus(string msg, int percent)
        {
            if (InvokeRequired) { Invoke(new Action<string, int>(UpdateStatus), msg, percent); return; }
            lblStatus.Text = msg;
            // A negative percent changes only the label and leaves the progress bar as it was.
            if (percent >= 0) progressBar.Value = percent;
        }

        private void BtnStart_Click(object sender, EventArgs e)
        {
            // Disabling the button before the thread starts stops a second click from launching a
            // concurrent rebuild; each exit path of RunPatch decides whether to turn it back on.
            btnStart.Enabled = false;
            Thread patchThread = new Thread(RunPatch);
            // A background thread does not keep the process alive, so closing the window stops the
            // patch mid-run; the original is moved only after the rebuild finishes.
            patchThread.IsBackground = true;
            patchThread.Start();
        }

        private void RunPatch()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string targetArchive = Path.Combine(baseDir, TargetArchiveName);
                string patchDir = Path.Combine(baseDir, PatchDirName);
                string tempArchive = targetArchive + ".tmp";
                string backupArchive = targetArchive + ".bak";

                if (!File.Exists(targetArchive))
                {
                    Log($"错误：找不到文件 {TargetArchiveName}");
                    MessageBox.Show($"请将本程序放在游戏目录下，并确保存在 {TargetArchiveName}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Nothing has been written yet, so the button is re-enabled for another
                    // attempt.
                    this.Invoke(new Action(() => btnStart.Enabled = true));
                    return;
                }

                if (!Directory.Exists(patchDir))
                {
                    Log($"错误：找不到补丁文件夹 {PatchDirName}");
                    this.Invoke(new Action(() => btnStart.Enabled = true));
                    return;
                }

                Log("开始分析补丁文件...");
                
                // Scan patch files
                Dictionary<int, string> patches = new Dictionary<int, string>();
                foreach (var file in Directory.GetFiles(patchDir))
                {
                    // Only the first run of digits counts, so a name like x0012_v2 maps to entry
                    // 12. When two files yield the same number, the one enumerated later wins. A
                    // number too large for int makes int.Parse throw into the catch below.
                    string name = Path.GetFileNameWithoutExtension(file);
                    // 简单的正则提取数字
                    var match = Regex.Match(name, @"\d+");
                    if (match.Success)
                    {
                        int id = int.Parse(match.Value);
                        patches[id] = file;
                    }
                }
                Log($"检测到 {patches.Count} 个替换文件。");

                // Open Archive
                using (FileStream fsOld = new FileStream(targetArchive, FileMode.Open, FileAccess.Read))
                using (FileStream fsNew = new FileStream(tempArchive, FileMode.Create, FileAccess.Write))
                using (BinaryReader br = new BinaryReader(fsOld))
                using (BinaryWriter bw = new BinaryWriter(fsNew))
                {
                    // 1. Copy Header
                    byte[] header = br.ReadBytes(20);
                    // The header is copied unchanged; its field at byte 16 stays valid because the
                    // rebuilt index has the same entry count and so ends at the same offset.
                    bw.Write(header);

                    // 2. Analyze Original Index
                    uint firstOffset = BitConverter.ToUInt32(header, 16);
                    // The index fills the bytes between the 20-byte header and the first data
                    // byte, one uint per entry; for example, a first offset of 28 gives 8 index
                    // bytes and 2 entries.
                    long indexSize = firstOffset - 20;
                    int fileCount = (int)(indexSize / 4);
                    Log($"原始封包包含 {fileCount} 个文件。");

                    // Read original offsets
                    fsOld.Seek(20, SeekOrigin.Begin);
                    // Each index value is the end offset of its entry, so entry i spans from the
                    // previous value (or firstOffset for entry 0) up to originalOffsets[i].
                    uint[] originalOffsets = new uint[fileCount];
                    for (int i = 0; i < fileCount; i++)
                    {
                        originalOffsets[i] = br.ReadUInt32();
                    }

                    // Prepare New Index
                    long newIndexPos = fsNew.Position;
                    // Write dummy index
                    bw.Write(new byte[fileCount * 4]); 

                    // Zeros are written just before this as a placeholder index, because the new
                    // end offsets are known only after every entry is written. Both counters start
                    // at firstOffset because new data begins where the old data did.
                    uint currentNewOffset = firstOffset;
                    uint lastOldOffset = firstOffset;
                    List<uint> newOffsets = new List<uint>();

                    // 3. Rebuild Data
                    for (int i = 0; i < fileCount; i++)
                    {
                        uint oldOff = originalOffsets[i];
                        // Continuing the two-entry example with offsets 100 and 150: entry 0 is 72
                        // bytes from 28 and entry 1 is 50 bytes from 100. If entry 1 has a 30-byte
                        // patch, the new offsets become 100 and 130.
                        uint size = oldOff - lastOldOffset;

                        // Check if patched
                        if (patches.ContainsKey(i))
                        {
                            // A patch file replaces the whole entry whatever the original size,
                            // and a patch number with no matching entry is never written.
                            byte[] patchData = File.ReadAllBytes(patches[i]);
                            bw.Write(patchData);
                            currentNewOffset += (uint)patchData.Length;
                        }
                        else
                        {
                            // Copy original data
                            if (size > 0)
                            {
                                // Seeking is needed because a patched entry skips its old bytes; a
                                // zero-size entry copies nothing but still records an offset.
                                fsOld.Seek(lastOldOffset, SeekOrigin.Begin);
                                CopyStream(fsOld, fsNew, (int)size);
                                currentNewOffset += size;
                            }
                        }
                        
                        // An offset is recorded for every entry, patched or not, so the new index
                        // keeps the original count and order.
                        newOffsets.Add(currentNewOffset);
                        lastOldOffset = oldOff;

                        if (i % 100 == 0)
                        {
                            // Progress is reported on every hundredth entry starting at 0; for
                            // example, entry 500 of 2000 reports 25 percent. The final 100 is set
                            // after the swap.
                            int pct = (int)((float)i / fileCount * 100);
                            UpdateStatus($"正在处理... {i}/{fileCount}", pct);
                        }
                    }

                    // Write New Index
                    Log("正在更新索引表...");
                    // Returning to the placeholder position, the real end offsets overwrite the
                    // zeros in order.
                    fsNew.Seek(newIndexPos, SeekOrigin.Begin);
                    foreach (uint val in newOffsets)
                    {
                        bw.Write(val);
                    }
                }

                // File Replacement Logic
                Log("正在完成...");
                // The swap runs only after the using block has closed both archives. An old backup
                // is deleted first because File.Move throws when the destination exists. If the
                // second move fails, the original remains as the .bak.
                if (File.Exists(backupArchive)) File.Delete(backupArchive);
                File.Move(targetArchive, backupArchive);
                File.Move(tempArchive, targetArchive);

                UpdateStatus("安装完成！", 100);
                Log("成功！原文件已备份为 .bak");
                MessageBox.Show("汉化补丁安装成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // On success the button stays disabled and relabelled, so the already patched
                // archive is not rebuilt again in this session.
                this.Invoke(new Action(() => {
                    btnStart.Text = "已完成";
                    btnStart.Enabled = false;
                }));
            }
            catch (Exception ex)
            {
                // Any exception in the scan, rebuild or swap lands here and re-enables the button
                // so the user can retry.
                Log("错误：" + ex.Message);
                MessageBox.Show("安装失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Invoke(new Action(() => btnStart.Enabled = true));
            }
        }

        private void CopyStream(Stream input, Stream output, int length)
        {
            byte[] buffer = new byte[81920];
            int read;
            int remaining = length;
            // Copies up to length bytes in chunks of at most 81920. It stops without error if the
            // input ends early, leaving the output shorter than requested.
            while (remaining > 0 && (read = input.Read(buffer, 0, Math.Min(buffer.Length, remaining))) > 0)
            {
                output.Write(buffer, 0, read);
                remaining -= read;
            }
        }

        /// <summary>
        /// Windows Forms needs an STA thread, and visual styles must be enabled before any control
        /// is created.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PatcherForm());
        }
    }
}
