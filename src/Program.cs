/*
 * Keeps a matching Edge or Chrome driver next to the installed browser, then uses it to fill and
 * submit one manual job-application entry per input line on a points-reporting web page. Main
 * reads the arguments and picks a browser, closes that browser's running processes and refreshes
 * the driver through DownloadEdgeDriver or DownloadChromeDriver. It then opens the browser on the
 * user's own profile, loads four line files into parallel lists and waits until the reporting page
 * is reached. For each index i it fills the form from the i-th line of every list and prints S: or
 * E: with the reference number. Every path ends in Environment.Exit(0).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using OpenQA.Selenium; // add package from NuGet manager "Selenium.WebDriver"
using OpenQA.Selenium.Chrome;
using System.Threading;
using System.Timers;
using OpenQA.Selenium.Edge;
using System.Net;
using System.IO.Compression;
using System.Diagnostics;
using OpenQA.Selenium.Interactions;

namespace EdgeDriverSample
{
    class Program
    {
        /// <summary>
        /// Compares the installed Edge version with the one recorded in edgeversion.txt under
        /// tmpfolder, and only on a mismatch downloads and unpacks the matching driver zip into
        /// driverfolder. Main passes ApplicationsPath as tmpfolder, so the version file sits there
        /// rather than in the Temp folder.
        /// </summary>
        private static void DownloadEdgeDriver(string tmpfolder, string driverfolder)
        {
            Console.WriteLine("CheckWebDriverVersion");
            FileVersionInfo myFileVersionInfo = null;
            string filename = null;
            string fullCurrentVersion = null;
            // Creates an empty version file on first run, so the read below returns an empty
            // string, which never equals a real version and forces a download.
            if (!File.Exists(tmpfolder + "edgeversion.txt"))
            {
                File.Create(tmpfolder + "edgeversion.txt").Close();
            }
            // On a 64-bit OS the version is read from msedge.exe under Program Files (x86) and the
            // win64 zip is chosen; otherwise Program Files and the win32 zip are used.
            if (Environment.Is64BitOperatingSystem)
            {
                myFileVersionInfo = FileVersionInfo.GetVersionInfo("C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe");
                filename = "edgedriver_win64.zip";
            }
            else
            {
                myFileVersionInfo = FileVersionInfo.GetVersionInfo("C:\\Program Files\\Microsoft\\Edge\\Application\\msedge.exe");
                filename = "edgedriver_win32.zip";
            }
            fullCurrentVersion = myFileVersionInfo.FileVersion;
            string prevCurVersion = File.ReadAllText(tmpfolder + "edgeversion.txt");
            // A plain string comparison, so any difference, including an empty record, counts as
            // outdated.
            if (fullCurrentVersion != prevCurVersion)
            {
                Console.WriteLine("IncorrectVersion");
                foreach (string zip in Directory.GetFiles(driverfolder, "*.zip"))
                {
                    File.SetAttributes(zip, FileAttributes.Normal);
                    File.Delete(zip);
                }
                // The old driver executable has to go before extraction, because
                // ZipFile.ExtractToDirectory without an overwrite flag throws when a target file
                // already exists; clearing the attributes first lets a read-only copy be deleted.
                if (File.Exists(driverfolder + "\\msedgedriver.exe"))
                {
                    File.SetAttributes(driverfolder + "\\msedgedriver.exe", FileAttributes.Normal);
                    File.Delete(driverfolder + "\\msedgedriver.exe");
                }
                using (WebClient client = new WebClient())
                {
                    Console.WriteLine("DownloadingNewVersion");
                    // The download URL is built from the browser's file version and the zip name,
                    // so the driver version always follows the installed browser exactly.
                    client.DownloadFile(("https://msedgedriver.azureedge.net/" + fullCurrentVersion + "/" + filename), driverfolder + "\\" + filename);
                }
                if (File.Exists(driverfolder + "\\msedgedriver.exe"))
                {
                    File.SetAttributes(driverfolder + "\\msedgedriver.exe", FileAttributes.Normal);
                    File.Delete(driverfolder + "\\msedgedriver.exe");
                }
                // An existing Driver_Notes folder is removed recursively for the same reason:
                // extraction would throw on its files.
                if (Directory.Exists(driverfolder + "\\Driver_Notes"))
                {
                    Directory.Delete(driverfolder + "\\Driver_Notes", true);
                }
                ZipFile.ExtractToDirectory((driverfolder + "\\" + filename), driverfolder);
                // The new version is recorded only after extraction succeeds, so a failed download
                // or unzip leaves the old record and triggers another attempt on the next run.
                File.WriteAllText(tmpfolder + "edgeversion.txt", fullCurrentVersion);
                Console.WriteLine("VersionUpdated");
            }
        }
        /// <summary>
        /// Chrome counterpart of DownloadEdgeDriver, using chromeversion.txt and the public Chrome
        /// for Testing storage. Its zip unpacks into a chromedriver-win64 subfolder, which is why
        /// the executable is deleted from there and why Main points ChromeDriver at that subfolder.
        /// </summary>
        private static void DownloadChromeDriver(string tmpfolder, string driverfolder)
        {
            Console.WriteLine("CheckWebDriverVersion");
            FileVersionInfo myFileVersionInfo = null;
            string filename = null;
            string fullCurrentVersion = null;
            if (!File.Exists(tmpfolder + "chromeversion.txt"))
            {
                File.Create(tmpfolder + "chromeversion.txt").Close();
            }
            // Reads the version only from the 64-bit install path under Program Files and names
            // the local zip chromedriver_win64.zip.
            if (Environment.Is64BitOperatingSystem)
            {
                myFileVersionInfo = FileVersionInfo.GetVersionInfo("C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe");
                filename = "chromedriver_win64.zip";
            }
            fullCurrentVersion = myFileVersionInfo.FileVersion;
            string prevCurVersion = File.ReadAllText(tmpfolder + "chromeversion.txt");
            // Prints the recorded version and the installed version so a mismatch can be seen in
            // the console.
            Console.WriteLine("curr:" + prevCurVersion);
            Console.WriteLine("filecurr:" + fullCurrentVersion);
            if (fullCurrentVersion != prevCurVersion)
            {
                Console.WriteLine("IncorrectVersion");
                foreach (string zip in Directory.GetFiles(driverfolder, "*.zip"))
                {
                    File.SetAttributes(zip, FileAttributes.Normal);
                    File.Delete(zip);
                }
                if (File.Exists(driverfolder + "\\chromedriver-win64\\chromedriver.exe"))
                {
                    File.SetAttributes(driverfolder + "\\chromedriver-win64\\chromedriver.exe", FileAttributes.Normal);
                    File.Delete(driverfolder + "\\chromedriver-win64\\chromedriver.exe");
                }
                using (WebClient client = new WebClient())
                {
                    Console.WriteLine("DownloadingNewVersion");
                    // The remote path always uses win64 and the version string; the file is saved
                    // under the local filename chosen above.
                    client.DownloadFile(("https://storage.googleapis.com/chrome-for-testing-public/" + fullCurrentVersion + "/win64/chromedriver-win64.zip"), driverfolder + "\\" + filename);
                }
                if (File.Exists(driverfolder + "\\chromedriver-win64\\chromedriver.exe"))
                {
                    File.SetAttributes(driverfolder + "\\chromedriver-win64\\chromedriver.exe", FileAttributes.Normal);
                    File.Delete(driverfolder + "\\chromedriver-win64\\chromedriver.exe");
                }
                if (Directory.Exists(driverfolder + "\\Driver_Notes"))
                {
                    Directory.Delete(driverfolder + "\\Driver_Notes", true);
                }
                ZipFile.ExtractToDirectory((driverfolder + "\\" + filename), driverfolder);
                File.WriteAllText(tmpfolder + "chromeversion.txt", fullCurrentVersion);
                Console.WriteLine("VersionUpdated");
            }
        }
        /// <summary>
        /// Appends an item to a comma-separated string and returns the item alone when the
        /// accumulator is null or empty, so no leading comma appears. For example, CsvAdd("a", "b")
        /// gives "a,b" and CsvAdd("", "b") gives "b".
        /// </summary>
        public static string CsvAdd(string sCSVString, string sStringToAdd)
        {
            if (string.IsNullOrEmpty(sCSVString))
            {
                return sStringToAdd;
            }
            else
            {
                return sCSVString + "," + sStringToAdd;
            }
        }
        /// <summary>
        /// Same as CsvAdd, but with a caller-supplied separator. For example, TsvAdd("a", "b",
        /// "\t") gives "a\tb".
        /// </summary>
        public static string TsvAdd(string sTSVString, string sStringToAdd, string token)
        {
            if (string.IsNullOrEmpty(sTSVString))
            {
                return sStringToAdd;
            }
            else
            {
                return sTSVString + token  + sStringToAdd;
            }
        }
        /// <summary>
        /// Arguments by position: 0 employer file, 1 reference-number file, 2 job-title file,
        /// 3 work-location file, 4 SleepTime, 5 ApplicationsPath, 6
        /// BehaviorChoice, 7 browser choice. Fewer than eight arguments or a non-numeric args[4]
        /// throws before the try block.
        /// </summary>
        static void Main(string[] args)
        {
            string employerNamePath = args[0];
            string referenceNumberPath = args[1];
            string JobtitlePath = args[2];
            string workAddressPath = args[3];
            // SleepTime is used two ways: as seconds for the implicit wait, and as extra
            // milliseconds added to the 2000 ms pauses, so 5 gives a 5 s implicit wait and 2005 ms
            // sleeps.
            int SleepTime = Int32.Parse(args[4]);
            string ApplicationsPath = args[5];
            string BehaviorChoice = args[6];
            bool useEdge = false;

            // args[7] equal to "-1" selects the Edge branch below; any other value selects Chrome.
            if (args[7] == "-1")
            {
                useEdge = true;
            }
            else
            {
                useEdge = false;
            }

            string userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            Console.WriteLine("Args5:" + ApplicationsPath);
            // Plain concatenation, so ApplicationsPath must end with a backslash for Temp to land
            // inside it.
            string tmpfolder = (ApplicationsPath + "Temp\\");
            string driverfolder = (ApplicationsPath + @"Temp\EdgeDriver");
            var option = new EdgeOptions();
            // Echoes every argument to the console; an argument equal to "-headless" adds the
            // headless flag to option.
            foreach (string arg in args) //check many options
            {
                Console.WriteLine(arg);
                if (arg == "-headless")
                {
                    option.AddArgument("headless");
                }
            }//headless option 

            if (useEdge == true)
            {
                Console.WriteLine("msedge census");
                // Every process whose name contains msedge is killed, so the driver-launched Edge
                // can open the user's default profile directory, which a running instance would
                // hold.
                foreach (Process process in Process.GetProcesses())
                {
                    if (process.ProcessName.Contains("msedge"))
                    {
                        process.Kill();
                        Console.WriteLine("kill");
                    }
                }
                Console.WriteLine("NoMoreEdge");

                driverfolder = tmpfolder + "EdgeDriver";
                DownloadEdgeDriver(ApplicationsPath, driverfolder);
                option.AddExcludedArgument("disable-sync");
                option.AddArgument("disable-blink-features=AutomationControlled");
                option.AddArgument("start-maximized");
                option.AddArgument("enable-sync");
                option.AddArgument("--remote-allow-origins=*");
                // Points Edge at the user's existing profile so the session that is already signed
                // in is reused.
                option.AddArgument("user-data-dir=" + userProfile + @"\AppData\Local\Microsoft\Edge\User Data\");
                option.AddArgument("no-sandbox");
                option.AddArgument("--disable-site-isolation-trials");
                option.AddArgument("--disable-blink-features=AutomationControlled");
                option.AddExcludedArgument("enable-automation");
            }
            else
            {
                Console.WriteLine("chrome census");
                // Same process cleanup for Chrome before its profile is reused.
                foreach (Process process in Process.GetProcesses())
                {
                    if (process.ProcessName.Contains("chrome"))
                    {
                        process.Kill();
                        Console.WriteLine("kill");
                    }
                }
                Console.WriteLine("NoMoreChrome");

                driverfolder = tmpfolder + "ChromeDriver";
                DownloadChromeDriver(ApplicationsPath, driverfolder);
            }
            IWebDriver driver;
            if (useEdge == true)
            {
                driver = new EdgeDriver(driverfolder, option);
            }
            else
            {
                Console.WriteLine("1");
                ChromeOptions options = new ChromeOptions();
                Console.WriteLine("2");
                // Uses the user's own Chrome profile, for the same reason as the Edge
                // user-data-dir.
                options.AddArgument("--user-data-dir=" + userProfile + @"\AppData\Local\Google\Chrome\User Data");
                options.AddArgument("--start-maximized");
                options.AddArgument("disable-blink-features=AutomationControlled");
                options.AddArgument("--disable-sync");
                options.AddArgument("--remote-allow-origins=*");
                options.AddArgument("no-sandbox");
                options.AddArgument("--user-data-dir=" + Environment.GetEnvironmentVariable("USERPROFILE") + @"\AppData\Local\Google\Chrome\User Data");
                Console.WriteLine("3");

                Console.WriteLine(driverfolder + @"\chromedriver-win64\");
                // The driver folder passed here is the chromedriver-win64 subfolder that the zip
                // extracts into.
                driver = new ChromeDriver((driverfolder + @"\chromedriver-win64\"), options);
                Console.WriteLine("4");
            }

            // A closed browser window exits quietly, and any other exception is printed and
            // appended to the error log. The finally block then ends the process either way.
            try
            {
                if (SleepTime > 0)
                {
                    driver.Manage().Timeouts().ImplicitWait = TimeSpan.FromSeconds(SleepTime);
                }
                // The four lists are parallel: line i of each file describes job i. The loop runs
                // to Employer_Names.Count, so each other file needs at least that many lines, or
                // indexing throws and the general catch logs it.
                List<string> JobTitles = new List<string>(0);
                List<string> Employer_Names = new List<string>(0);
                List<string> Reference_Numbers = new List<string>(0);
                List<string> worklocations = new List<string>(0);
                foreach (string EachLine in System.IO.File.ReadLines(employerNamePath))
                {
                    Employer_Names.Add(EachLine);
                }
                foreach (string EachLine in System.IO.File.ReadLines(JobtitlePath))
                {
                    JobTitles.Add(EachLine);
                }
                foreach (string EachLine in System.IO.File.ReadLines(referenceNumberPath))
                {
                    Reference_Numbers.Add(EachLine);
                }
                foreach (string EachLine in System.IO.File.ReadLines(workAddressPath))
                {
                    worklocations.Add(EachLine);
                }
                Actions action = new Actions(driver);
                driver.Url = "https://www.workforceaustralia.gov.au/individuals/obligations/points/points-reporting";
                Thread.Sleep(500);
                Console.WriteLine("START!!!!!!!!!!!!");
                string currentUrl = driver.Url;
                bool ErrorOccured = false;
                // Polls until the URL equals the reporting address exactly. While the URL contains
                // login? it only waits for the user to sign in, and any other URL is re-read every
                // round, so there is no time limit.
                while (currentUrl != "https://www.workforceaustralia.gov.au/individuals/obligations/points/points-reporting")
                {
                    if (driver.Url.Contains("login?"))
                    {
                        Thread.Sleep(2000 + SleepTime);//2000
                        Console.WriteLine("LoginPage");
                    }
                    else
                    {
                        Thread.Sleep(2000 + SleepTime);//2000
                        currentUrl = driver.Url;
                        Console.WriteLine("URLNotReachable");
                    }
                }
                IWebElement manualApplicationButton = null;
                for (int i = 0; i < Employer_Names.Count; i++) //for each available job
                {
                    Console.WriteLine("BeginningJob:" + i);
                    ErrorOccured = false;
                    // Retries with no limit until the manual job application button is found and
                    // clicked. A missing element waits before the next try, and an intercepted
                    // click retries at once.
                    while (true)
                    {
                        try
                        {
                            Console.WriteLine("FindingButton");
                            manualApplicationButton = driver.FindElement(By.XPath("//*[contains(text(), 'Job application (manual) ')]"));
                        }
                        catch (NoSuchElementException)
                        {
                            Console.WriteLine("NoSuchElement");
                            Thread.Sleep(2000 + SleepTime);//2000
                            continue;
                        }
                        try
                        {
                            manualApplicationButton.Click();
                            break;
                        }
                        catch (ElementClickInterceptedException) { Console.WriteLine("element not clickable right now try again"); }
                        catch (NoSuchElementException) { Console.WriteLine("Can't Find Job Apply (manual) button"); }
                    }

                    Console.WriteLine("EnteringData");
                    Thread.Sleep(2000 + SleepTime);//2000
                    try
                    {
                        // The employer name is typed into both the employer and the contact field,
                        // and the job title comes from the JobTitles list.
                        driver.FindElement(By.Name("form.submissionData.employerName")).SendKeys(Employer_Names[i]);
                        driver.FindElement(By.Name("form.submissionData.employerContact")).SendKeys(Employer_Names[i]);
                        driver.FindElement(By.Name("form.submissionData.jobTitle")).SendKeys(JobTitles[i]);
                    }
                    catch (NoSuchElementException) { Console.WriteLine("NoSuchElement"); ErrorOccured = true; }
                    // The rest of the form is filled by keyboard, so the sequence depends on the
                    // exact tab order of the fields after the job title; a changed layout shifts
                    // every later keystroke.
                    try
                    {
                        // "Work From Home" is typed and tabbed past directly. Any other location
                        // is typed, given time to load suggestions and then chosen with ArrowDown
                        // and Enter.
                        if (worklocations[i] == "Work From Home")
                        {
                            action.KeyDown(Keys.Tab);
                            action.Perform();
                            action.SendKeys("Work From Home");
                            action.Perform();
                            action.KeyDown(Keys.Tab);
                            action.Perform();
                        }
                        else
                        {
                            Thread.Sleep(100);//100
                            action.KeyDown(Keys.Tab);
                            action.Perform();
                            action.SendKeys(worklocations[i]);
                            action.Perform();
                            Thread.Sleep(2000 + SleepTime);
                            action.KeyDown(Keys.ArrowDown);
                            action.Perform();
                            action.KeyDown(Keys.Enter);
                            action.Perform();
                            action.KeyDown(Keys.Tab);
                            action.Perform();
                        }
                        // The next field receives the key O and Enter, then two tabs and Enter.
                        action.SendKeys("O");
                        action.Perform();
                        action.KeyDown(Keys.Enter);
                        action.Perform();
                        action.KeyDown(Keys.Tab);
                        action.Perform();
                        action.KeyDown(Keys.Tab);
                        action.Perform();
                        action.KeyDown(Keys.Enter);
                        action.Perform();
                        // Clicks the first .box inside a .mb-2 element and then the first inside a
                        // .mt-2 element.
                        driver.FindElement(By.CssSelector(".mb-2 .box")).Click();
                        driver.FindElement(By.CssSelector(".mt-2 .box")).Click();
                        Thread.Sleep(2000 + SleepTime);//2000
                    }
                    catch (NoSuchElementException) { Console.WriteLine("NoSuchElement"); ErrorOccured = true; }
                    int numFormErrors = 0;
                    try
                    {
                        // FindElements returns an empty collection when nothing matches, so zero
                        // field errors yields a count of 0.
                        numFormErrors = driver.FindElements(By.ClassName("mint-field-error")).Count();
                    }
                    catch (NoSuchElementException)
                    {
                        numFormErrors = 0;
                    }
                    Console.WriteLine("SearchingForErrors");
                    if (numFormErrors != 0)
                    {
                        Console.WriteLine("yarr, There be errors");
                        // When BehaviorChoice is "-1", the run pauses and re-counts the field
                        // errors every 2000 ms plus SleepTime until the user has cleared them in
                        // the browser; the form is then submitted as normal.
                        if (BehaviorChoice == "-1")
                        {
                            Console.WriteLine("WaitingUserInput");
                            while (numFormErrors != 0)
                            {
                                Console.WriteLine("waiting...");
                                Thread.Sleep(2000 + SleepTime);//2000
                                try
                                {
                                    Console.WriteLine("check if they've fixed it");
                                    numFormErrors = driver.FindElements(By.ClassName("mint-field-error")).Count();
                                }
                                catch (NoSuchElementException)
                                {
                                    Console.WriteLine("7------------------------------");
                                    numFormErrors = 0;
                                }

                                Console.WriteLine("waiting end");
                            }
                        }
                        else
                        {
                            // Otherwise the job is marked as failed and the page is reloaded to
                            // drop the partly filled form, and submission is skipped.
                            Console.WriteLine("There be errors, but time is precious");
                            ErrorOccured = true;
                            driver.Navigate().Refresh();
                            Thread.Sleep(2000 + SleepTime);
                        }
                    }
                    if (!ErrorOccured)
                    {
                        Console.WriteLine("Submit the form");
                        try
                        {
                            ((IJavaScriptExecutor)driver).ExecuteScript("window.scrollTo(0, document.body.scrollHeight);");
                            driver.FindElement(By.CssSelector(".primary .mint-button-text")).Click();
                        }
                        catch (NoSuchElementException) { Console.WriteLine("Something went very wrong here"); ErrorOccured = true; }
                    }
                    // E: is printed when the error branch above was taken or a form element was
                    // not found. S: means the form was filled and submitted with no field errors
                    // counted at the check.
                    if (ErrorOccured)
                    {
                        Console.WriteLine("E:" + Reference_Numbers[i]);
                    }
                    else
                    {
                        Console.WriteLine("S:" + Reference_Numbers[i]);
                    }
                    Thread.Sleep(2000 + SleepTime);
                    Console.WriteLine("Job " + i + " Done");
                }
                Thread.Sleep(2000 + SleepTime);//2000
                Console.WriteLine("Complete");
                // Closes the browser and the driver after the last job; the finally block still
                // forces exit.
                driver.Quit();
            }
            catch (NoSuchWindowException)
            {
                // NoSuchWindowException is reported as the user having closed the browser; the
                // driver is quit and the process ends with code 0.
                Console.WriteLine("UserClosedEdge");
                driver.Quit();
                Environment.Exit(0);
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine("SomethingWentWrong:" + e.Message);
                // Appends a timestamped message to ApplyToMyGovErrorLog.txt under
                // ApplicationsPath\Temp\Logs, then closes the browser and the driver.
                using (StreamWriter writer = File.AppendText(Path.Combine(ApplicationsPath, "Temp", "Logs", "ApplyToMyGovErrorLog.txt")))
                {
                    writer.WriteLine(DateTime.Now.ToString() + ": " + e.Message);
                }
                driver.Quit();
            }
            finally
            {
                // Exit code 0 is used on every path, including after a logged error, so a caller
                // can tell outcomes apart only from the console output.
                Environment.Exit(0);
            }
        }
    }
}
