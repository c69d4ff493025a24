using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Sockets;
using System.Threading;
using Boku_to_Issho;
using DBDataContext.Model;
using Xunit;

namespace Boku.Tests
{
    /// <summary>Drives the console host with typed commands, from an empty isolated store and no queued transfers.</summary>
    [Collection("phone")]
    public abstract class PhoneTest
    {
        protected PhoneTest()
        {
            Store.Remove();
        }

        protected static IsolatedStorageFile Store
        {
            get { return IsolatedStorageFile.GetUserStoreForApplication(); }
        }

        protected static string Run(params string[] commands)
        {
            var output = new StringWriter();
            // Each command becomes one input line, and the host reads until the input ends. So
            // Run() with no commands just starts the app and stops.
            new PhoneHost.Phone(new StringReader(string.Join("\n", commands)), output).Run();
            return output.ToString();
        }

        protected static Chapter Chapter(int chapterId)
        {
            return App.ViewModel.GetChaptersById(chapterId);
        }
    }

    /// <summary>The chapter server of README.md, on this machine.</summary>
    public sealed class ChapterServer : IDisposable
    {
        private readonly Process server;

        public ChapterServer()
        {
            // The path climbs five folders from the test output folder to reach
            // stubs/chapter-server.
            string root = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "chapter-server");
            var start = new ProcessStartInfo("python3", "-m http.server 8000 --bind 127.0.0.1 --directory " + Path.GetFullPath(root))
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            server = Process.Start(start);
            // Error output is read asynchronously and discarded so that the server's request log
            // keeps being drained.
            server.ErrorDataReceived += (sender, e) => { };
            server.BeginErrorReadLine();
            // Polls the port every 100 ms until a connection succeeds. From try 100 on, the filter
            // is false, so after about ten seconds the SocketException escapes and the fixture
            // fails.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 8000)) return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Kill ends the server when the collection is disposed, so port 8000 is freed for the
            // next test run.
            server.Kill();
        }
    }

    [CollectionDefinition("phone")]
    public class PhoneCollection : ICollectionFixture<ChapterServer> { }
}
