using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests.Background
{
    public class IconProcessTests
    {
        [Fact]
        public async Task AnswersEachPathWithItsIconAndEndsWhenThePipeCloses()
        {
            string folder = Path.Combine(Path.GetTempPath(), "bgtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "a.txt");
            File.WriteAllText(file, "text");
            string exeFolder = Path.GetDirectoryName(new Uri(typeof(IconProcessTests).Assembly.CodeBase).LocalPath);

            var p = new Process();
            p.StartInfo.FileName = Path.Combine(exeFolder, "ImrsvExBackground.exe");
            // Mono closes every inherited descriptor but 0-2 in a started process, so the two
            // anonymous pipes are the child's standard input and output, named by their handles.
            p.StartInfo.Arguments = "0 1";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();
            try
            {
                Stream serverIn = p.StandardOutput.BaseStream;
                var sw = new StreamWriter(p.StandardInput.BaseStream);
                sw.AutoFlush = true;
                var answers = new List<byte[]>();
                // As BgProcess: the greeting, then per path the count through a StreamReader and
                // the bytes from the pipe itself.
                var exchange = Task.Run(() =>
                {
                    sw.WriteLine("ImmersiveExplorer");
                    var sr = new StreamReader(serverIn);
                    sr.ReadLine();
                    foreach (string path in new[] { file, folder, exeFolder + "/Tests.dll" })
                    {
                        sw.WriteLine(path);
                        // Time for the child to send all it would before the line is taken.
                        Thread.Sleep(200);
                        int length = int.Parse(sr.ReadLine());
                        byte[] buff = new byte[length];
                        int offset = 0;
                        while (offset < length)
                        {
                            int read = serverIn.Read(buff, offset, length - offset);
                            if (read == 0) break;
                            offset += read;
                        }
                        answers.Add(buff);
                    }
                    sw.Close();
                    return p.WaitForExit(30000);
                });

                Assert.Same(exchange, await Task.WhenAny(exchange, Task.Delay(30000)));
                Assert.True(await exchange, "the process did not end when its input closed");
                // The folder has no icon of its own and is answered with the generic one.
                foreach (byte[] png in answers)
                    using (var img = Image.FromStream(new MemoryStream(png)))
                        Assert.True(img.Width > 0 && img.Height > 0);
            }
            finally
            {
                if (!p.HasExited) p.Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
