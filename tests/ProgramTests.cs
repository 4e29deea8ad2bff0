using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using App.Certificates;
using Xunit;
using static signsrv.Tests.Client;

namespace signsrv.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartedProgramServesInItsLanguageAndEndsOnExit()
        {
            string exe = typeof(SignRequestHandler).Assembly.Location;
            // xvfb-run -a gives the program a virtual X display on a free server number. The
            // lang=en argument sets the reply language.
            var start = new ProcessStartInfo("xvfb-run", "-a mono \"" + exe + "\" \"signsrv://open/?lang=en\"") { UseShellExecute = false };
            // Port 60025 keeps the started program clear of the in-process controller on 60125.
            string url = S(58) + "60025" + S(95);
            using (Process program = Process.Start(start))
            {
                try
                {
                    string reply = null;
                    // The test polls up to 60 times, 500 ms apart, while the program is not yet
                    // listening. That is about 30 s plus request time.
                    for (int attempt = 0; reply == null && attempt < 60; attempt++)
                    {
                        try
                        {
                            reply = Post(url, Body(1024, S(1187), 850, "1"));
                        }
                        catch (WebException)
                        {
                            Thread.Sleep(500);
                        }
                    }
                    Assert.NotNull(reply);
                    Assert.Equal(new[] { "1022", "No certificate was chosen." }, Error(reply));

                    string exit = Value(Post(url, Body(1024, S(1167))));

                    // The exit reply is base64 inside the base64 that Value already decoded.
                    Assert.Equal(S(1257), Encoding.UTF8.GetString(Convert.FromBase64String(exit)));
                    Assert.True(program.WaitForExit(20000));
                }
                finally
                {
                    // If the program is still running, an exit request is sent first. A
                    // WebException is ignored because the server may already be down, and the
                    // process is then killed.
                    if (!program.HasExited)
                    {
                        try
                        {
                            Post(url, Body(1024, S(1167)));
                        }
                        catch (WebException)
                        {
                        }
                        program.Kill();
                    }
                }
            }
        }
    }
}
