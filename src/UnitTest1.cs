/*
 * Reads setting.txt from the working directory as four-line groups (udid, platform version, Appium
 * server URI, run count) and starts one thread per group. Each thread calls MainTest repeatedly.
 * MainTest opens an Android session through Appium and walks the app: a link into a web view,
 * typing there, a return to the native activity, then button, text-field and gacha checks. The
 * ElementProcess/FindElement/FindElements extensions wrap WebDriverWait. Scroll and ActionClick
 * scale reference coordinates with the per-thread screen size that MainTest records, so they only
 * give real positions after MainTest has set it on the same thread.
 */
using OpenQA.Selenium;
using OpenQA.Selenium.Appium;
using OpenQA.Selenium.Appium.Android;
using OpenQA.Selenium.Appium.Interfaces;
using OpenQA.Selenium.Appium.MultiTouch;
using OpenQA.Selenium.Interactions;
using OpenQA.Selenium.Remote;
using OpenQA.Selenium.Support.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Security.AccessControl;
using System.Threading;


namespace androidTest
{
    internal static class UnitTest1
    {
        /// <summary>
        /// Thread-static, so each device thread keeps its own screen size and parallel sessions on
        /// phones with different resolutions do not overwrite each other; the values stay 0 on a
        /// thread until MainTest reads the window size.
        /// </summary>
        [ThreadStatic] static int Screen_X = 0;
        [ThreadStatic] static int Screen_Y = 0;
        private static void Main()
        {

            
            Console.WriteLine("Appium自動化テスト配置読み込み");
            // The whole file is read before any thread starts, so the threads only read the shared
            // liststr and count.
            ReadTxtContent();
            Console.WriteLine("テスト端末[{0}台]情報：\n", count);
            for (int i = 0; i < count; i++)
            {
                Console.WriteLine("第{0}台", (i + 1));
                Console.WriteLine("version：{0}\n", liststr[1 + 4 * i]);
                Console.WriteLine("テストの回数：{0}\n", liststr[3 + 4 * i]);

                Setting s1 = new Setting(liststr[0 + 4 * i] /*uid*/,
                                         liststr[1 + 4 * i] /*version*/,
                                         liststr[2 + 4 * i]/*serverUriStr*/,
                                         liststr[3 + 4 * i]/*test Count*/);
                ThreadStart ts = new ThreadStart(s1.phoneThread);//モニターさせる情報 phoneThread を ThreadStart デリゲートとしてオブジェクト化
                Thread thread = new Thread(ts);//オブジェクト化した情報をもとにスレッドのインスタンスを作る

                // These threads are not marked as background, so the process keeps running until
                // every device finishes, even after the key press below.
                thread.Start();//スレッド情報開始


            }
            // Keeps the console open; it does not wait for the threads.
            Console.ReadKey();

        }


        /// <summary>
        /// Reference layout that Scroll and ActionClick coordinates are written against; they are
        /// scaled to the real screen from these values.
        /// </summary>
        private static int screen_width_case_phone = 1200;    //基準スクリーン幅(Width) 
        private static int screen_height_case_phone = 1824;   //基準スクリーン高さ(Height) 

        //setting.txtデータ読み取り
        static List<string> liststr = new List<string>();
        private static int count = 0;
        private static void ReadTxtContent()
        {
            try
            {
                using (StreamReader sr = new StreamReader(Directory.GetCurrentDirectory() + "/setting.txt"))
                {
                    string temp;
                    while ((temp = sr.ReadLine()) != null)
                    {
                        liststr.Add(temp);
                    }
                }
                // Integer division drops an incomplete trailing group: 9 lines give 2 devices and
                // the ninth line is ignored.
                count = liststr.Count / 4;
                Console.WriteLine("Appium自動化テスト配置読み込み成功");
            }
            catch (Exception e)
            {
                // On a failed read count stays 0, so Main prints no devices and starts no threads.
                Console.WriteLine("Appium自動化テスト配置読み込み失敗:");
                Console.WriteLine(e.Message);
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Holds one device's four settings as raw strings; they are only parsed when phoneThread
        /// runs.
        /// </summary>
        public class Setting
        {

            public Setting(string uid, string version, string serverUriStr, string Count)
            {
                this.uid = uid;
                this.version = version;
                this.serverUriStr = serverUriStr;
                this.Count = Count;
            }


            public string uid { get; set; }
            public string version { get; set; }
            public string serverUriStr { get; set; }
            public string Count { get; set; }

            /// <summary>
            /// Thread entry point, one per device. The runs are sequential, and each one opens and
            /// closes its own session.
            /// </summary>
            public void phoneThread()
            {
                // Count is converted on every pass. Text that is not a number throws here, and an
                // exception in a run is printed and ends only this phone's thread.
                try
                {
                    for (int i = 0; i < Convert.ToInt32(Count); i++)
                    {
                        MainTest(uid, version, serverUriStr, Count);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("[{0}] {1}", uid, e.Message);
                }
            }
        }
        
        //方向・移動距離（速度）を指定して任意の方向へスクロールする関数

        private static void Scroll(int fromX, int fromY, int toX, int toY,
        AndroidDriver driver)
        {      
            var action = new TouchAction(driver);
            // Multiplication comes before division, so the integer result is truncated. For
            // example, fromX 600 on a 1080-wide screen gives 600*1080/1200 = 540, and fromY 912 on
            // a 2280-high screen gives 912*2280/1824 = 1140.
            action.Press(fromX * Screen_X / screen_width_case_phone, //const int screen_width_case_phone = 1200;-> ue data x param
               (fromY * Screen_Y / screen_height_case_phone))        //const int screen_height_case_phone= 1824;-> ue data y param
               .MoveTo((toX * Screen_X / screen_width_case_phone),
               (toY * Screen_Y / screen_height_case_phone))
               .Release();
            action.Perform();
            Console.WriteLine("fromX[{0}],fromY[{1}],toX[{2}],toY[{3}]", fromX * Screen_X / screen_width_case_phone, fromY * Screen_Y / screen_height_case_phone, (toX * Screen_X / screen_width_case_phone), (toY * Screen_Y / screen_height_case_phone));

        }

        //タッチ操作画面テスト
        private static void ActionClick(AndroidDriver driver, int x, int y)
        {
            ITouchAction actions = new TouchAction(driver);
            // Same scaling as Scroll: x 300 on a 720-wide screen gives 300*720/1200 = 180.
            int pos_x = x * Screen_X / screen_width_case_phone;   //const int screen_width_case_phone = 1200;-> ue data x param
            int pos_y = y * Screen_Y / screen_height_case_phone;   //const int screen_height_case_phone= 1824;-> ue data y param
            Console.WriteLine("[{0}],[{1}]", pos_x, pos_y);
            actions.Press(pos_x, pos_y).Release();
            actions.Perform();
        }

        /// <summary>
        /// Runs one full pass of the app scenario on the device that uid picks. Steps that use
        /// ElementProcess are skipped when their element does not appear in time. Exceptions from
        /// direct FindElement calls or SendKeys are not caught here and end the pass, which
        /// phoneThread's catch reports.
        /// </summary>
        public static void MainTest(string uid, string version, string serverUriStr, string count)
        {

            //textEdit placeholder setting
            string textdata_jp = "これはテスト用日本語テキスト";
            string textdata_en = "This is a English test text.";
            string textdata_num = @"0123456789";

            Console.WriteLine("テスト開始");
            //AppiumOptionのインスタンスを作る
            AppiumOptions capabilities = null;
            try
            {
                capabilities = new AppiumOptions();
                capabilities.DeviceName = "device";
                // The udid selects which connected device the Appium server drives when several
                // are attached.
                capabilities.AddAdditionalAppiumOption("udid", uid);
                capabilities.PlatformName = "Android";
                capabilities.PlatformVersion = version;//"9.0"
                capabilities.AddAdditionalAppiumOption("unicodeKeyboard", "true");//unicode(日本語)
                capabilities.AddAdditionalAppiumOption("resetKeyboard", "true");  //初期設定のKB
                capabilities.AddAdditionalAppiumOption("appPackage", "com.example.dorbelor.test2");    // Android app details
                capabilities.AddAdditionalAppiumOption("appActivity", "com.example.dorbelor.test2.MainActivity");
                // With noReset the app's data is kept between sessions, so one run can start from
                // the state the previous run left.
                capabilities.AddAdditionalAppiumOption("noReset", "true");   //「true」に設定すると、セッション開始時にアプリの状態をリセットしない。
                capabilities.App = Directory.GetCurrentDirectory() + @"/app-debug.apk"; //to use apk file 設定.apkファイルを使用するため
                Console.WriteLine("初期化設定配置");
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("初期化設定配置…　失敗、管理者に確認してください。");
            }finally
            {
                Console.WriteLine("初期化設定配置…　終了");
            }

            //Inatance Uri,AndroidDriver
            var serverUri = new Uri(serverUriStr);
            // The third argument is the command timeout for requests to the server. `using var`
            // disposes the driver when the method returns, in addition to the Quit call at the
            // end.
            using var driver = new AndroidDriver(serverUri, capabilities, TimeSpan.FromSeconds(180));
            // The size stored here is what Scroll and ActionClick scale against on this thread.
            Screen_X = driver.Manage().Window.Size.Width;   //スクリーンの大きさ(実際のサイズの幅)
            Screen_Y = driver.Manage().Window.Size.Height;  //スクリーンの大きさ(実際のサイズの高さ)
            Console.WriteLine("テスト端末解像度: Width:[{0}],Height:[{1}]", Screen_X, Screen_Y);

            // Waits up to 120 seconds, which covers app launch; if the link never shows, the click
            // is skipped and the web view wait below times out.
            if (driver.ElementProcess(By.Id("com.example.dorbelor.test2:id/textlink"), 120))
            {
                driver.FindElement(By.Id("com.example.dorbelor.test2:id/textlink")).Click();
            }

            Console.WriteLine("アプリからブラウザへ遷移...");
            // The switch only works once the linked page has opened a web view with this context
            // name, so it waits up to 150 seconds for it to load.
            new WebDriverWait(driver, TimeSpan.FromSeconds(150)).Until(drv => driver.Contexts.Contains("WEBVIEW_com.tencent.mm:tools"));
            driver.Context = "WEBVIEW_com.tencent.mm:tools";//WeChat
            // Runs in the web view context, so the id is looked up in the page's HTML and not
            // among the native view ids.
            if (driver.ElementProcess(By.Id("comments"), 150))
            {
                driver.FindElement(By.Id("comments")).Click();
                TexttestWriteLineCheck(driver, "comments", "英語", textdata_en, 1);
            }

            // Fixed pauses give the page time to settle, because the next lookup only waits 5
            // seconds.
            Thread.Sleep(2000);
            if (driver.ElementProcess(By.Id("i am a link"), 5))    //httpsサイトに遷移した後のこと
            {
                Console.WriteLine("サイトへ遷移");
                driver.FindElement(By.Id("i am a link")).Click();
            }

            Thread.Sleep(3000);
            Console.WriteLine("ブラウザからアプリへ遷移");
            // This brings the app's main activity back to the front after the browser step, and the
            // context back to the app, so the native ids below can be found again.
            driver.StartActivity("com.example.dorbelor.test2", "com.example.dorbelor.test2.MainActivity", "","" ,true);    
            driver.Context = "NATIVE_APP";

            //ボタン 連打
            Console.WriteLine("ボタン押下テスト");
            int cnt = 0;
            int masterButtonTestCount = 5;
            // cnt always ends at masterButtonTestCount, so the message below reports attempts even
            // if the button was never found.
            for (cnt = 0; cnt < masterButtonTestCount; cnt++)
            {
                if (driver.ElementProcess(By.Id("com.example.dorbelor.test2:id/button01"), 5))
                {
                    driver.FindElement(By.Id("com.example.dorbelor.test2:id/button01")).Click();
                }
            }
            Console.WriteLine("ボタン押下テスト終了[{0}]回押しました",cnt);


            //input CA test
            if (driver.ElementProcess(By.Id("com.example.dorbelor.test2:id/inputText"), 5))
            {
                // The field is focused first so the key presses below go to it.
                driver.FindElement(By.Id("com.example.dorbelor.test2:id/inputText")).Click();

                Console.WriteLine("カーソル移動テスト");
                driver.PressKeyCode(122, -1);   //by perssing "←home" key
                driver.PressKeyCode(123, -1);   //by perssing "→end" key
                driver.FindElement(By.Id("com.example.dorbelor.test2:id/inputText")).Clear();
                Console.WriteLine("テキスト文字クリア");
                //edit textbox input test
                Console.WriteLine("テキスト文字入力");
                TexttestWriteLineCheck(driver, "com.example.dorbelor.test2:id/inputText", "日本語", textdata_jp, 1);
                driver.FindElement(By.Id("com.example.dorbelor.test2:id/inputText")).Clear();
                TexttestWriteLineCheck(driver, "com.example.dorbelor.test2:id/inputText", "英語", textdata_en, 1);
                driver.FindElement(By.Id("com.example.dorbelor.test2:id/inputText")).Clear();
            }

            // Reading the field's Text before and after each clear is not checked; only the typing
            // result is reported.
            if (driver.ElementProcess(By.Id("com.example.dorbelor.test2:id/ViolationTest"), 5))
            {
                driver.FindElement(By.Id("com.example.dorbelor.test2:id/ViolationTest")).Click();
                driver.FindElement(By.Id("com.example.dorbelor.test2:id/ViolationTest")).Clear();
                Console.WriteLine("複数テクスト入力テスト開始");
                // i is only passed on as the attempt number printed by TexttestWriteLineCheck, so
                // the same digits are typed and cleared twice.
                for (int i = 1; i <= 2; i++)
                {
                    TexttestWriteLineCheck(driver, "com.example.dorbelor.test2:id/ViolationTest", "数字", textdata_num, i);
                    driver.FindElement(By.Id("com.example.dorbelor.test2:id/ViolationTest")).Clear();
                }
            }

            Console.WriteLine("ガチャテスト開始");
            // Ten presses; a result is printed only when the description view appears within 5
            // seconds after a press.
            for (int i = 0; i < 10; i++)
            {
                if (driver.ElementProcess(By.Id("com.example.dorbelor.test2:id/gachabutton"), 5))
                {
                    //ガチャボタン押してScreenText検知
                    driver.FindElement(By.Id("com.example.dorbelor.test2:id/gachabutton")).Click();
                    if (driver.ElementProcess(By.Id("com.example.dorbelor.test2:id/gachadescription"), 5))
                    {
                        Console.WriteLine("ガチャ排出：{0}", driver.FindElement(By.Id("com.example.dorbelor.test2:id/gachadescription")).Text);
                    }
                }
            }

            // Ends the Appium session so the next run in phoneThread can open a new one.
            driver.Quit();

        }

        //テクストボックスへ文字入力
        public static void TexttestWriteLineCheck(AndroidDriver driver, string idName, string languageType, string testStr, int cnt)
        {
            Console.WriteLine("[{0}] [{1}]言語入力開始...", idName, languageType);
            // SendKeys is outside the try, so a missing field or a typing failure goes up to the
            // caller and ends the pass; only the read-back below is guarded.
            driver.FindElement(By.Id(idName)).SendKeys(testStr);
            try
            {
                // Reports the length of whatever the field holds now, which includes earlier text
                // if the field was not cleared first.
                Console.WriteLine("{0} 言語,[{1}] 入力しました", languageType, driver.FindElement(By.Id(idName)).Text.Length);
                Console.WriteLine("[{0}] [{1}]入力操作終了", idName, languageType);
                Console.WriteLine("第[{0}]回入力正常", cnt);
            }
            catch
            {
                Console.WriteLine("{0}入力失敗", languageType);
                Console.WriteLine("第[{0}]回入力失敗", cnt);
            }
        }

        //Element探す
        public static bool ElementProcess(this IWebDriver driver, By by, int timeoutInSeconds)
        {
            bool retturntype = false;
            try
            {
                // FindElements returns null when the wait times out; then .Count throws, the catch
                // below runs, and the method returns false. For example, an absent id with a
                // 5-second timeout is polled for about 5 seconds, then reported as not found.
                int elementCount = FindElements(driver, by, timeoutInSeconds).Count;
                if (elementCount > 0)
                {
                    Console.WriteLine("found Element[{0}],Count[{1}]", by, elementCount);
                    retturntype = true;
                }
            }
            catch
            {
                Console.WriteLine("Element not found[{0}]", by);
                retturntype = false;
            }
            return retturntype;
        }

        //TimeOutの素早さ調整
        public static IWebElement FindElement(this IWebDriver driver, By by, int timeoutInSeconds)
        {
            // WebDriverWait ignores not-found errors while it polls, so a missing element is
            // retried until the timeout instead of failing at once.
            var wait = new WebDriverWait(driver, TimeSpan.FromSeconds(timeoutInSeconds));
            try
            {

                // With a timeout of zero or less the code falls through to the wait below. A
                // missing element's timeout is only turned into null on the positive-timeout path.
                if (timeoutInSeconds > 0)
                {
                    return wait.Until(drv => drv.FindElement(by));
                }
            }
            catch (WebDriverTimeoutException)
            {
                return null;
            }
            return wait.Until(drv => drv.FindElement(by));
        }
        //TimeOutの長さ調整
        public static ReadOnlyCollection<IWebElement> FindElements(this IWebDriver driver, By by, int timeoutInSeconds)
        {
            try
            {
                if (timeoutInSeconds > 0)
                {

                    var wait = new WebDriverWait(driver, TimeSpan.FromSeconds(timeoutInSeconds));
                    // A null result tells the wait to keep polling; the collection is returned
                    // only once it holds at least one element. That is why FindElements is called
                    // twice on success.
                    return wait.Until(drv => (drv.FindElements(by).Count > 0) ? drv.FindElements(by) : null);
                }
            }
            catch
            {
                // Any failure, including the timeout, yields null instead of an empty collection.
                return null;
            }
            // With a timeout of zero or less the lookup runs once without waiting and may return
            // an empty collection.
            return driver.FindElements(by);
        }
    }
}
