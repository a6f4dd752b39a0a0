/*
 * Tests the sheets downloader, the file and event-log helpers, the loading bars and two small UI
 * components, each in a fresh World. The constructor subscribes to the log and sends
 * docs.google.com requests to a SheetsServer started over a per-test sheets folder, and Dispose
 * undoes both before the base resets the engine. Sheet tests write CSV files into that folder,
 * start a coroutine on the component and run frames with Until until a done flag is set. Error
 * messages are collected so that a test can check that a failure path logged something, matched by
 * substring.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evleren.Ardent.Data;
using Evleren.Core;
using Evleren.Core.FirebaseFriends;
using Evleren.Core.Utils;
using GoogleSheets;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>The sheets download, file and event-log helpers, and the small UI components the scenes use.</summary>
    public class SmallComponentTests : World
    {
        /// <summary>
        /// Holds only error-level messages, in arrival order, and is never cleared during a test.
        /// Every access locks the list itself.
        /// </summary>
        readonly List<string> m_errors = new List<string>();
        /// <summary>
        /// Files are laid out as &lt;doc&gt;/&lt;tab&gt;.csv under this folder, which is the layout
        /// WriteSheet builds.
        /// </summary>
        readonly string m_sheets;

        public SmallComponentTests()
        {
            // Subscribed before any component runs, so errors from the whole test are captured.
            Debug.Logged += OnLog;
            m_sheets = Path.Combine(Home, "sheets");
            WWW.HostOverrides["docs.google.com"] = SheetsServer.Start(m_sheets);
        }

        public override void Dispose()
        {
            // Unsubscribes and removes the host override before base.Dispose resets the engine, so
            // no handler or route outlives this test.
            Debug.Logged -= OnLog;
            SheetsServer.Stop();
            WWW.HostOverrides.Remove("docs.google.com");
            base.Dispose();
        }

        /// <summary>
        /// Warnings and plain logs are dropped here, so Logged can never match them.
        /// </summary>
        void OnLog(LogType _type, string _text)
        {
            if (_type == LogType.Error)
            {
                lock (m_errors)
                {
                    m_errors.Add(_text);
                }
            }
        }

        /// <summary>
        /// Returns true if any error so far contains the text, compared case-sensitively. Because
        /// errors accumulate, a test checks for absence before the step that should log, as the
        /// delete checks below do.
        /// </summary>
        bool Logged(string _part)
        {
            lock (m_errors)
            {
                return m_errors.Any(_e => _e.Contains(_part));
            }
        }

        /// <summary>
        /// Overwrites an existing tab file, so a later write replaces what an earlier write served.
        /// </summary>
        void WriteSheet(string _doc, string _tab, string _csv)
        {
            Directory.CreateDirectory(Path.Combine(m_sheets, _doc));
            File.WriteAllText(Path.Combine(m_sheets, _doc, _tab + ".csv"), _csv);
        }

        /// <summary>
        /// Every sheet shares the name "Monsters". Only the link differs between tests.
        /// </summary>
        static DocData Doc(string _link) => new DocData { sheetName = "Monsters", link = _link };

        /// <summary>
        /// The first quoted cell holds a line break and the second holds a comma. "Sneaky \nand
        /// quick" is expected back as one cell, "\"Sneaky and quick\"", with its quotes kept and
        /// the break removed, and "Big, slow" stays one cell.
        /// </summary>
        const string MonsterCsv = "Name,Note\r\nGoblin,\"Sneaky \nand quick\"\r\nOrc,\"Big, slow\"\r\n";

        [Fact]
        public void OneSheetIsFetchedAsCsvWithQuotedLinesJoinedAndCaseKept()
        {
            // The tab file is named after the link's gid, 42.
            WriteSheet("DOC1", "42", MonsterCsv);
            SheetsDownloader sheets = new GameObject("Sheets").AddComponent<SheetsDownloader>();
            DocData doc = Doc("https://docs.google.com/spreadsheets/d/DOC1/edit#gid=42");
            List<string> cells = new List<string>();
            bool done = false;

            sheets.StartCoroutine(sheets.GetSheetData(cells, doc, () => done = true));
            Until(() => done);

            // GetSheetData fills docID and tabID on the DocData it is given: the id after /d/ and
            // the number after gid=.
            Assert.Equal(("DOC1", "42"), (doc.docID, doc.tabID));
            // The header row is part of the cells, and this single-sheet overload keeps the case.
            Assert.Equal(new[] { "Name", "Note", "Goblin", "\"Sneaky and quick\"", "Orc", "\"Big, slow\"" }, cells);

            // A link without a tab gives the first tab.
            WriteSheet("DOC1", "0", "Elf,Dwarf\r\n");
            cells.Clear();
            done = false;
            // Without a gid, tab "0" is fetched, which is why that file was written just above.
            sheets.StartCoroutine(sheets.GetSheetData(cells, Doc("https://docs.google.com/spreadsheets/d/DOC1/edit"), () => done = true));
            Until(() => done);
            Assert.Equal(new[] { "Elf", "Dwarf" }, cells);
        }

        [Fact]
        public void TheSheetListIsFetchedInOrderAndLowerCased()
        {
            WriteSheet("DOC1", "42", MonsterCsv);
            WriteSheet("DOC2", "7", "Elf,Dwarf\r\n");
            SheetsDownloader sheets = new GameObject("Sheets").AddComponent<SheetsDownloader>();
            // A link that is not a sheet is skipped, and a tab is read past other query parameters.
            sheets.sheetList.Add(Doc("https://example.com/files/monsters?id=7"));
            sheets.sheetList.Add(Doc("https://docs.google.com/spreadsheets/d/DOC1/edit#gid=42"));
            // The ?usp=sharing part before #gid=7 still yields tab 7.
            sheets.sheetList.Add(Doc("https://docs.google.com/spreadsheets/d/DOC2/edit?usp=sharing#gid=7"));
            List<string> cells = new List<string>();
            bool done = false;
            // Yielding the list overload nests it in this coroutine, so done is set only after
            // every sheet in the list has been read.
            IEnumerator Fetch()
            {
                yield return sheets.GetSheetData(cells);
                done = true;
            }

            sheets.StartCoroutine(Fetch());
            Until(() => done);

            // The list overload lowercases every cell and appends the sheets in list order. The
            // example.com link adds nothing.
            Assert.Equal(new[] { "name", "note", "goblin", "\"sneaky and quick\"", "orc", "\"big, slow\"", "elf", "dwarf" }, cells);
        }

        [Fact]
        public void LinksThatAreNotSheetsAndPrivateSheetsGiveNoCells()
        {
            SheetsDownloader sheets = new GameObject("Sheets").AddComponent<SheetsDownloader>();
            DocData notSheet = Doc("https://example.com/files/monsters?id=7");
            // Called alone, ParseLink leaves docID null on a link that is not a sheet and logs an
            // error.
            sheets.ParseLink(notSheet);
            Assert.Null(notSheet.docID);
            Assert.True(Logged("not a google spreadsheet"));

            // A sheet without public access answers with an HTML page; the callback still runs.
            List<string> cells = new List<string>();
            bool done = false;
            sheets.StartCoroutine(sheets.GetSheetData(cells, Doc("https://docs.google.com/spreadsheets/d/PRIVATE/edit#gid=0"), () => done = true));
            Until(() => done);
            // No cells come back, yet done was set, so the callback also runs on this failure
            // path.
            Assert.Empty(cells);
            Assert.True(Logged("returning the contents of the HTML page"));
        }

        [Fact]
        public void FileHelpersSaveReadListAndDeleteAsTheirCallersDo()
        {
            // The device folder World created for this test.
            string pdp = Application.persistentDataPath;
            // PlayerNetworkManager saves into a folder not made yet; CampaignManager reads "x" and "x.bin" alike.
            CoreFileIO.SaveBinaryFile(pdp, "SessionFolder/SessionData", new Session { sessionName = "Raid", sessionDescription = "" }.ToByteArray());
            Assert.Equal("Raid", CampaignManager.BinaryLoadSessionData(pdp, "SessionFolder/SessionData.bin", 100000).sessionName);
            // Reading from a directory that does not exist returns null and logs an error instead
            // of throwing.
            Assert.Null(CoreFileIO.ReadBinaryFile(Path.Combine(pdp, "nowhere", "deeper"), "SessionData", 16));
            Assert.True(Logged("Not a valid Directory"));

            // MenuUIController.LoadCreationKit empties the creation folder.
            string folder = pdp + "/CampaignCreation/";
            // Passing true creates the missing folder, and the call then reports it as existing.
            Assert.True(CoreFileIO.CheckFileDirectory(folder, true));
            File.WriteAllText(folder + "CampaignData.bin", "x");
            List<string> files = CoreFileIO.GetFilesFromDirectoryFull(folder, false, false);
            // The list holds full paths. Backslashes are replaced so the comparison holds
            // whichever separator the platform returns.
            Assert.Equal(folder + "CampaignData.bin", Assert.Single(files).Replace('\\', '/'));
            Assert.True(CoreFileIO.CheckFileExists(files[0]));
            files.ForEach(CoreFileIO.DeleteFile);
            Assert.False(CoreFileIO.CheckFileExists(files[0]));
            // Deleting inside an existing folder logs nothing. Deleting under a missing folder
            // logs the error, so the two checks bracket the second delete.
            Assert.False(Logged("Given Directory doesn't exist"));
            CoreFileIO.DeleteFile(Path.Combine(pdp, "Gone", "SessionData.bin"));
            Assert.True(Logged("Given Directory doesn't exist"));
        }

        [Fact]
        public void EventLogAppendsEntriesFlushesTheBacklogOnceClearedAndIsCleared()
        {
            string log = Path.Combine(Application.persistentDataPath, "EventLog.txt");
            // Starts from an empty backlog, so only this test's entries can be flushed.
            EventLogHandler.ClearBackloggedEvents();

            EventLogHandler.LogEvent("Global Message", "Every player recieved a message from the GM", "State Name: Run");
            EventLogHandler.LogEvent("Session Data Distribution", "Session Data has been sent from the GM to Players");
            string text = File.ReadAllText(log);
            // Each entry has a header line "Log Event Of Type <type> at <time>: <message>"
            // followed by each extra line. \r? accepts either line ending.
            Assert.Matches(@"^Log Event Of Type Global Message at .+: Every player recieved a message from the GM\r?\nState Name: Run\r?\n", text);
            Assert.Contains("Log Event Of Type Session Data Distribution at ", text);

            EventLogHandler.ClearEventLog();
            // ClearEventLog deletes the file itself, not just its contents.
            Assert.False(File.Exists(log));
            EventLogHandler.LogEventInBacklog("Join", "A player joined", "Name: Ayla");
            // Backlogged entries are held in memory and leave the file untouched until flushed.
            Assert.False(File.Exists(log));
            EventLogHandler.LogBackloggedEvents();
            EventLogHandler.ClearBackloggedEvents();
            EventLogHandler.LogBackloggedEvents();
            // The first flush writes Join once. After the clear, the second flush adds nothing, so
            // splitting on the header gives 2 parts, meaning 1 occurrence.
            Assert.Equal(1, File.ReadAllText(log).Split("Log Event Of Type Join").Length - 1);
            Assert.Contains("Name: Ayla", File.ReadAllText(log));
        }

        [Fact]
        public void LoadingBarsFollowTheDownloadLogABadIndexAndAreClearedAtTheEnd()
        {
            AppManager app = new GameObject("AppManager").AddComponent<AppManager>();
            app.isDev = true;
            // Each bar has its own Image with a Fill Image and a Percent Text below it.
            // GetComponentsInChildren<Image>()[1] is therefore Fill, because the bar's own Image
            // comes first.
            GameObject barPrefab = Engine.Template(() =>
            {
                GameObject bar = new GameObject("Bar", typeof(Image));
                new GameObject("Fill", typeof(Image)).transform.SetParent(bar.transform);
                new GameObject("Percent", typeof(Text)).transform.SetParent(bar.transform);
                return bar;
            });
            GameObject root = new GameObject("Downloads");
            // The root stays inactive while references are assigned, so DownloadManager's Awake
            // runs only once they are set, at SetActive(true).
            root.SetActive(false);
            LoadingBar loader = new GameObject("MobileLoader").AddComponent<LoadingBar>();
            loader.barPrefab = barPrefab;
            loader.targetRect = new GameObject("Bars").transform;
            loader.targetRect.SetParent(loader.transform);
            loader.debugText = new GameObject("Debug", typeof(Text)).GetComponent<Text>();
            DownloadManager manager = root.AddComponent<DownloadManager>();
            manager.mobileLoadScreen = loader;
            manager.mobileCanvas = new GameObject("Canvas", typeof(Canvas)).GetComponent<Canvas>();
            root.SetActive(true);

            // One bar is made per file name, which gives two children.
            manager.BeginDownloadProcess(new List<string> { "forestandroid", "markersandroid" });
            manager.IterateDownload(0);
            // A percentage of 40 shows as a fill of 0.4 and the text "40%".
            FirebaseFriends.downloadPercentage = 40f;
            Engine.RunFor(0.1f);
            Assert.Equal(2, loader.targetRect.childCount);
            Image fill = loader.targetRect.GetChild(0).GetComponentsInChildren<Image>()[1];
            Assert.Equal(0.4f, fill.fillAmount, 3);
            Assert.Equal("40%", loader.targetRect.GetChild(0).GetComponentInChildren<Text>().text);
            Assert.Equal("Downloading File:\nforestandroid", loader.debugText.text);

            // Index 2 is out of range for two bars, so an error is logged, and bar 0 ends filled
            // to 1.
            manager.IterateDownload(2);
            Assert.True(Logged("invalid index. Index: 2. Number of loading bars: 2"));
            Assert.Equal(1f, fill.fillAmount);

            manager.HideDownloadBar();
            // Destroyed bars disappear only after a frame, so the test runs frames before counting
            // children.
            Engine.RunFor(0.05f);
            Assert.Equal(0, loader.targetRect.childCount);
            Assert.False(loader.gameObject.activeSelf);
            // Resets the static percentage so later tests start at zero.
            FirebaseFriends.downloadPercentage = 0f;
        }

        [Fact]
        public void PanelOpenerTogglesOpensAndClosesThroughTheOpenFlag()
        {
            GameObject panel = new GameObject("Panel", typeof(Animator));
            Animator anim = panel.GetComponent<Animator>();
            PanelOpener opener = new GameObject("Opener").AddComponent<PanelOpener>();
            opener.Panel = panel;

            // The "open" flag starts false, so the first toggle sets it and the second clears it.
            opener.TogglePanel();
            Assert.True(anim.GetBool("open"));
            opener.TogglePanel();
            Assert.False(anim.GetBool("open"));
            opener.OpenPanel();
            Assert.True(anim.GetBool("open"));
            opener.ClosePanel();
            Assert.False(anim.GetBool("open"));
        }

        [Fact]
        public void FlashFadesFromWhiteToClearThenHides()
        {
            GameObject flash = new GameObject("Flash", typeof(Image));
            // The image starts clear while the object is inactive, so the white seen next comes
            // from enabling FlashFade.
            flash.SetActive(false);
            Image image = flash.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0f);
            flash.AddComponent<FlashFade>().img = image;

            flash.SetActive(true);
            Assert.Equal(Color.white, image.color);
            Engine.RunFor(0.2f);
            Assert.InRange(image.color.a, 0.01f, 0.99f);
            // Waits up to 3 seconds for the fade to deactivate its own object, by which time alpha
            // has reached 0.
            Until(() => !flash.activeSelf, 3f);
            Assert.True(image.color.a <= 0f);
        }
    }
}
