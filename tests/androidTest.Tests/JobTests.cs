using OpenQA.Selenium;
using OpenQA.Selenium.Appium;
using OpenQA.Selenium.Appium.Android;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using StandIn = AppiumServer.AppiumServer;

namespace androidTest.Tests
{
    // One test a job of the program, each against its own stand-ins. The tests of one class run
    // one after another, so the ones that swap Console.Out don't overlap.
    public class JobTests : IDisposable
    {
        const string App = "com.example.dorbelor.test2:id/";
        readonly List<StandIn> standIns = new List<StandIn>();

        StandIn StartStandIn(out string uri, int width = 1080, int height = 1920)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var standIn = new StandIn(port, width, height);
            standIn.Start();
            standIns.Add(standIn);
            uri = $"http://127.0.0.1:{port}/wd/hub";
            return standIn;
        }

        public void Dispose()
        {
            standIns.ForEach(s => s.Stop());
        }

        // Runs the built program as a person does, in a terminal, from a working directory that
        // holds the given setting.txt (none if null), with two keys typed.
        static string RunProgram(string setting)
        {
            string dir = Directory.CreateTempSubdirectory("androidTest").FullName;
            if (setting != null)
            {
                File.WriteAllText(Path.Combine(dir, "setting.txt"), setting);
            }
            // script -qec runs the program under a pseudo-terminal, so it reads keys as it would
            // in a real terminal, and /dev/null discards script's own transcript.
            var start = new ProcessStartInfo("script", new[] { "-qec", "dotnet " + typeof(UnitTest1).Assembly.Location, "/dev/null" })
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using var program = Process.Start(start);
            // Closing stdin right after the two keys leaves the program nothing more to read.
            program.StandardInput.Write("xx");
            program.StandardInput.Close();
            // Output is read asynchronously before waiting so a full pipe cannot stall the child.
            var output = program.StandardOutput.ReadToEndAsync();
            Assert.True(program.WaitForExit(120_000), "the program did not end");
            Directory.Delete(dir, true);
            return output.Result;
        }

        static string[] SessionsOf(StandIn standIn)
        {
            // Session ids are random, so only the "begin" or "end" word is kept for comparison.
            return standIn.Sessions.Select(s => s.Split(' ')[0]).ToArray();
        }

        [Fact]
        public void Start_ReadsFourLinesAPhoneAndRunsEachPhoneInItsThread()
        {
            var first = StartStandIn(out string uri1);
            var second = StartStandIn(out string uri2, 720, 1280);
            string output = RunProgram($"uid1\n9.0\n{uri1}\n1\nuid2\n10.0\n{uri2}\n2\nuid3\n9.0\n{uri1}\ntwo\nlast line\n");

            Assert.Contains("テスト端末[3台]情報", output);
            Assert.Contains("version：10.0", output);
            Assert.DoesNotContain("第4台", output);
            Assert.Contains("[uid3] ", output);   // a bad count ends its own thread alone
            Assert.Equal(new[] { "begin", "end" }, SessionsOf(first));
            Assert.Equal(new[] { "begin", "end", "begin", "end" }, SessionsOf(second));
            Assert.Equal(1, output.Split("解像度: Width:[1080],Height:[1920]").Length - 1);   // each thread its own screen
            Assert.Equal(2, output.Split("解像度: Width:[720],Height:[1280]").Length - 1);

            // A null setting means no setting.txt is written, so the load fails and zero phones
            // are reported.
            output = RunProgram(null);
            Assert.Contains("Appium自動化テスト配置読み込み失敗", output);
            Assert.Contains("テスト端末[0台]", output);
        }

        [Fact]
        public void Repeats_RunsCountSessionsEachEndedBeforeTheNext()
        {
            var standIn = StartStandIn(out string uri);
            new UnitTest1.Setting("uid", "9.0", uri, "2").phoneThread();

            Assert.Equal(4, standIn.Sessions.Count);
            // Substring(6) removes "begin " and keeps the session id.
            string first = standIn.Sessions[0].Substring(6), second = standIn.Sessions[2].Substring(6);
            Assert.NotEqual(first, second);
            Assert.Equal(new[] { "begin " + first, "end " + first, "begin " + second, "end " + second }, standIn.Sessions);
        }

        [Fact]
        public void Scenario_RunsEveryStepOnOneSession()
        {
            var standIn = StartStandIn(out string uri);
            var console = Console.Out;
            var output = new StringWriter();
            // Console.SetOut is process-wide, so it is restored in finally even when MainTest
            // throws.
            Console.SetOut(output);
            try
            {
                UnitTest1.MainTest("uid7", "9.0", uri, "1");
            }
            finally
            {
                Console.SetOut(console);
            }
            string printed = output.ToString();

            var caps = standIn.Capabilities.Single();
            Assert.Equal("Android", (string)caps["platformName"]);
            Assert.Equal("9.0", (string)caps["appium:platformVersion"]);
            Assert.Equal("uid7", (string)caps["appium:udid"]);
            Assert.Equal("com.example.dorbelor.test2", (string)caps["appium:appPackage"]);
            Assert.Equal("com.example.dorbelor.test2.MainActivity", (string)caps["appium:appActivity"]);
            Assert.Equal("true", (string)caps["appium:noReset"]);
            Assert.EndsWith("/app-debug.apk", (string)caps["appium:app"]);
            Assert.Contains("テスト端末解像度: Width:[1080],Height:[1920]", printed);

            Assert.Equal(new[] { StandIn.WebView, StandIn.Native }, standIn.Contexts);
            Assert.Equal("This is a English test text.", standIn.Texts["comments"]);
            Assert.Equal(1, standIn.Taps["i am a link"]);
            Assert.Equal(new[] { "com.example.dorbelor.test2.MainActivity" }, standIn.Activities);

            Assert.Equal(5, standIn.Taps[App + "button01"]);
            Assert.Equal(new[] { 122, 123 }, standIn.KeyCodes);
            Assert.Equal("", standIn.Texts[App + "inputText"]);
            Assert.Equal("", standIn.Texts[App + "ViolationTest"]);
            Assert.Contains("日本語 言語,[14] 入力しました", printed);
            Assert.Contains("英語 言語,[28] 入力しました", printed);
            Assert.Equal(2, printed.Split("数字 言語,[10] 入力しました").Length - 1);

            Assert.Equal(10, standIn.Taps[App + "gachabutton"]);
            // Substring(6) removes the six characters of "ガチャ排出：" and keeps the prize name.
            var draws = printed.Split('\n').Where(l => l.StartsWith("ガチャ排出：")).Select(l => l.Substring(6).Trim()).ToList();
            Assert.Equal(10, draws.Count);
            Assert.All(draws, d => Assert.Contains(d, StandIn.Prizes));
            Assert.StartsWith("end ", standIn.Sessions.Last());
        }

        [Fact]
        public void ElementWaits_FindPresentElementsAndGiveFalseForMissingOnes()
        {
            StartStandIn(out string uri);
            var options = new AppiumOptions { PlatformName = "Android" };
            var driver = new AndroidDriver(new Uri(uri), options);
            try
            {
                Assert.True(driver.ElementProcess(By.Id(App + "textlink"), 1));
                Assert.NotNull(driver.FindElement(By.Id(App + "textlink"), 1));
                // The stopwatch checks that a missing element is reported only after the full
                // one-second wait.
                var watch = Stopwatch.StartNew();
                Assert.False(driver.ElementProcess(By.Id(App + "missing"), 1));
                Assert.Null(driver.FindElement(By.Id(App + "missing"), 1));
                Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1));
                // With a timeout of 0, FindElements still returns what is present at once.
                Assert.Single(driver.FindElements(By.Id(App + "textlink"), 0));
                Assert.Empty(driver.FindElements(By.Id(App + "missing"), 0));
            }
            finally
            {
                driver.Quit();
            }
        }
    }
}
