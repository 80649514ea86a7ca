/*
 * Reports a running game to Messenger as a "Games" personal status. GamesDetector reads a folder
 * from the registry, loads a game list from an XML file in it and subscribes to process start and
 * stop events. When a process matches a listed game, it calls back into Addin. Addin builds a text
 * buffer and sends it with WM_COPYDATA to every MsnMsgrUIManager window. The game table is shared
 * with the Settings dialog, which can rebuild it from the bundled database, and WLMPSM builds the
 * same kind of buffer for other status types.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Microsoft.Messenger;
using System.Management;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.Win32;


namespace WLMGS
{
    /// <summary>
    /// Messenger add-in. Initialize must run first, because the options and shutdown handlers use
    /// the messenger and gd fields that it sets.
    /// </summary>
    public class Addin : IMessengerAddIn
    {
        // Declarations Required for sending info to messenger


        [DllImport("User32.dll", SetLastError = true)]
        static extern int FindWindow(String lpClassName, String lpWindowName);
        [DllImport("User32.dll", SetLastError = true)]
        static extern int FindWindowEx(Int32 hWnd1, Int32 hWnd2, String lpsz1, String lpsz2);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int SendMessage(int hWnd, int wMsg, int wParam, int lParam);
        const short WM_COPYDATA = 74;
        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT with int fields, so pointers are carried as the 32-bit
        /// values that VarPtr returns.
        /// </summary>
        private struct COPYDATASTRUCT
        {
            public int dwData;
            public int cbData;
            public int lpData;
        }
        /// <summary>
        /// The address of o, pinned until the caller frees handle.
        /// </summary>
        private int VarPtr(object o, out GCHandle handle)
        {
            // Pinning stops the GC from moving o while the receiving window reads it. A struct
            // passed here is boxed first, so the address is that of the boxed copy.
            handle = GCHandle.Alloc(o, GCHandleType.Pinned);
            return handle.AddrOfPinnedObject().ToInt32();
        }
        /// <summary>
        /// Sends one Games status to every Messenger UI window. r_bShow becomes 1 or 0 in the
        /// buffer, and both pinned handles are freed before returning.
        /// </summary>
        void SetGameInfo(string r_sArtist, string r_sTitle, bool r_bShow)
        {

            COPYDATASTRUCT cds;
            string sBuffer;
            string format = null;
            const string LSTR_BYTE = "{0}";
            int Result = 0;
            GCHandle pinnedBuffer, pinnedCds;
            // Each "\\0" in a regular C# literal is two characters, backslash and zero. The null
            // format concatenates as empty, so SetGame("Chess") gives
            // \0Games\01\0{0}\0Chess\0.\0\0\0.
            sBuffer = "\\0Games\\0" + Convert.ToInt32(r_bShow) + "\\0" + LSTR_BYTE + "\\0" + r_sArtist + "\\0" + r_sTitle + "\\0\\0" + format + "\\0";

            cds.dwData = 1351;
            cds.lpData = VarPtr(sBuffer, out pinnedBuffer);
            // Counts UTF-16 bytes plus two for a terminator. A 30-character buffer gives 62.
            cds.cbData = (sBuffer.Length * 2 + 2);

            do
            {
                // With parent 0, passing the previous handle as the child-after argument walks
                // every top-level window of this class in turn. The call returns 0 after the last
                // one, which ends the loop.
                Result = FindWindowEx(0, Result, "MsnMsgrUIManager", null);
                if (Result > 0)
                {
                    // SendMessage returns only after the window has handled the message, so the
                    // struct copy can be unpinned right after each send.
                    SendMessage(Result, WM_COPYDATA, 0, VarPtr(cds, out pinnedCds));
                    pinnedCds.Free();
                }
            } while (Result != 0);
            // The buffer stays pinned across all sends and is released once, after enumeration
            // ends.
            pinnedBuffer.Free();
        }
        MessengerClient messenger;
        GamesDetector gd;
        public void Initialize(MessengerClient messenger)
        {
            this.messenger = messenger;

            messenger.AddInProperties.Creator = "Sample Author";
            messenger.AddInProperties.Description = "WLM GameStatus v0.2";
            messenger.AddInProperties.FriendlyName = "WGS";

            messenger.IncomingTextMessage += new EventHandler<IncomingTextMessageEventArgs>(messenger_IncomingTextMessage);
            messenger.Shutdown += new EventHandler(messenger_Shutdown);
            messenger.ShowOptionsDialog += new EventHandler(messenger_ShowOptionsDialog);

            // This constructor reads the folder from the registry and starts process watching. If
            // the registry key is missing, it throws here, before any games are loaded.
            gd = new GamesDetector(this);
            // If the file cannot be read, a message box is shown and the table stays empty until
            // Detect Games is used in the options dialog.
            gd.LoadGameConfig(""); // Tell to read default settings
        }
        void messenger_IncomingTextMessage(object sender, IncomingTextMessageEventArgs e)
        {
        }

        public void messenger_ShowOptionsDialog(object sender, EventArgs e)
        {
            // The dialog gets the same detector, so its rescan replaces the table that the process
            // handlers read.
            Settings sett = new Settings(gd);
            sett.ShowDialog();
            
        }

        public void ClearGame()
        {
            // Show flag 0 with empty fields, sent when a matching game process ends.
            SetGameInfo("", "", false);
        }
        public void SetGame(string GameName)
        {
            // The game name goes in the first field and "." in the second.
            SetGameInfo(GameName, ".", true);
        }

        void messenger_Shutdown(object sender, EventArgs e)
        {
            messenger.Dispose();
            // Emptying the table means later process events match nothing, even though the watcher
            // is still running.
            gd.Clear();
        }
    }
    /// <summary>
    /// Builds the same WM_COPYDATA buffer as SetGameInfo, but for any of three status types and any
    /// number of fields.
    /// </summary>
    class WLMPSM
    {
        enum WLMPSMType
        {
            Music = 0,
            Games = 1,
            Office = 2,
        } 

        [DllImport("User32.dll", SetLastError = true)]
        static extern int FindWindow(String lpClassName, String lpWindowName);
        [DllImport("User32.dll", SetLastError = true)]
        static extern int FindWindowEx(Int32 hWnd1, Int32 hWnd2, String lpsz1, String lpsz2);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int SendMessage(int hWnd, int wMsg, int wParam, int lParam);
        const short WM_COPYDATA = 74;

        private struct COPYDATASTRUCT
        {
            public int dwData;
            public int cbData;
            public int lpData;
        }
        /// <summary>
        /// The address of o, pinned until the caller frees handle.
        /// </summary>
        private int VarPtr(object o, out GCHandle handle)
        {
            handle = GCHandle.Alloc(o, GCHandleType.Pinned);
            return handle.AddrOfPinnedObject().ToInt32();
        }
        private void ChangePersonalMessage(WLMPSMType PSMType, string[] MessageContent, string format, bool show)
        {
            COPYDATASTRUCT cds;
            string sBuffer;
            int Result = 0;
            GCHandle pinnedBuffer, pinnedCds;

            // Layout is \0Type\0show\0format, then \0field for each entry, then \0\0. Here the
            // format comes before the fields, while SetGameInfo puts it after them.
            StringBuilder sb = new StringBuilder("\\0");

            switch (PSMType)
            {
                case WLMPSMType.Games:
                    sb.Append("Games");
                    break;
                case WLMPSMType.Office:
                    sb.Append("Office");
                    break;
                case WLMPSMType.Music:
                    sb.Append("Music");
                    break;
            }

            sb.AppendFormat("\\0{0}\\0{1}", Convert.ToInt32(show), format);

            for (int i = 0; i < MessageContent.Length; i++)
            {
                sb.AppendFormat("\\0{0}", MessageContent[i]);
            }
            // Concatenating null adds nothing, so this appends just two separators.
            sb.Append("\\0" + null + "\\0");

            sBuffer = sb.ToString();

            cds.dwData = 1351;
            cds.lpData = VarPtr(sBuffer, out pinnedBuffer);
            cds.cbData = (sBuffer.Length * 2 + 2);

            do
            {
                Result = FindWindowEx(0, Result, "MsnMsgrUIManager", null);
                if (Result > 0)
                {
                    SendMessage(Result, WM_COPYDATA, 0, VarPtr(cds, out pinnedCds));
                    pinnedCds.Free();
                }
            } while (Result != 0);
            pinnedBuffer.Free();
        }
        public void setMessage(string greeting)
        {
            string[] greetingpara = new string[1];
            greetingpara[0] = greeting;

            // The greeting is sent as the single field with format "{0}" under the Office type.
            this.ChangePersonalMessage(WLMPSMType.Office, greetingpara, "{0}", true);
        }
    }
    /// <summary>
    /// Holds the game table and maps process events to Addin calls.
    /// </summary>
    public class GamesDetector
    {
        Addin parent;
        /// <summary>
        /// Keys are each Game's hash code as text, not its name. Two entries with the same
        /// executable are both kept, and the handlers act on whichever the enumeration reaches
        /// first.
        /// </summary>
        public Hashtable games = new Hashtable();
        private string detectedGames = "";
        private string gamesDatabase = "";
        private ProcessWatcher pWatcher = new ProcessWatcher();
        /// <summary>
        /// With no parent, no watcher events are subscribed or started, so this instance only
        /// loads, saves and clears.
        /// </summary>
        public GamesDetector()
        {
            this.setPath();
        }
        public GamesDetector(Addin parent)
        {
            this.parent = parent;
            this.setPath();

            pWatcher.ProcessCreated += new ProcessEventHandler(procWatcher_ProcessCreated);
            pWatcher.ProcessDeleted += new ProcessEventHandler(procWatcher_ProcessDeleted);

            pWatcher.Start();
        }
        /// <summary>
        /// The watcher is stopped only when this object is finalized.
        /// </summary>
        ~GamesDetector()
        {
            pWatcher.Stop();
        }
        /// <summary>
        /// Precondition: HKLM\SOFTWARE\Prileren must exist with a Location value. Both XML files
        /// live in that folder.
        /// </summary>
        private void setPath()
        {
            RegistryKey myKey = Registry.LocalMachine;

            myKey = myKey.OpenSubKey("SOFTWARE\\Prileren", false);

            string thepath = myKey.GetValue("Location").ToString();
            
            this.gamesDatabase = thepath + "\\GameDatabase.xml";
            this.detectedGames = thepath + "\\DetectedGames.xml";
        }
        /// <summary>
        /// Returns false when the load failed and the error was shown.
        /// </summary>
        public bool LoadGameConfig(string fileToLoad)
        {
            // An empty name selects DetectedGames.xml in the registry folder.
            if (fileToLoad == "")
            {
                fileToLoad = this.detectedGames;
            }
            // The table is cleared before reading, so after an exception it keeps only the games
            // added before the failure.
            this.Clear();
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(fileToLoad);
                reader.XmlResolver = null;
                // The first content element must be <Games>, otherwise an exception is thrown and
                // handled by the catch below. Each later element with attributes is treated as a
                // game.
                reader.ReadStartElement("Games");
                while (reader.Read())
                {
                    if ((reader.NodeType == XmlNodeType.Element) && (reader.AttributeCount > 0))
                    {
                        RegistryKey myKey = Registry.LocalMachine;

                        myKey = myKey.OpenSubKey(reader.GetAttribute("RegKey"), false);

                        // Games whose RegKey is not under HKLM are skipped, which is how only
                        // installed games get loaded.
                        if (myKey != null)
                        {
                            // The location is the registry value named by RegValue. If that value
                            // is absent from an existing key, the chained ToString throws and the
                            // whole load ends in the catch.
                            Game g = new Game(reader.GetAttribute("Executable"), reader.GetAttribute("GameName"),
                                          myKey.GetValue(reader.GetAttribute("RegValue").ToString()).ToString(),
                                          reader.GetAttribute("RegKey"), reader.GetAttribute("RegValue"));
                            if (reader.GetAttribute("CmdLine") != null)
                            {
                                g.cmdLine = reader.GetAttribute("CmdLine");
                            }
                            this.games.Add(g.GetHashCode().ToString(), g);
                            myKey.Close();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }
        public void SaveGameConfig()
        {
            // Overwrites DetectedGames.xml with the current table, in Hashtable order.
            XmlTextWriter writer = new XmlTextWriter(detectedGames, System.Text.Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();

            writer.WriteStartElement("Games");

            foreach (Game g in this.games.Values)
            {
                writer.WriteStartElement("Game");

                writer.WriteAttributeString("GameName", g.gameName);
                writer.WriteAttributeString("Executable", g.processName);
                writer.WriteAttributeString("RegKey", g.regKey);
                writer.WriteAttributeString("RegValue", g.regValue);
                // An empty cmdLine is written as CmdLine="", which reloads as "" and so still
                // means no filter.
                writer.WriteAttributeString("CmdLine", g.cmdLine);

                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
        }
        /// <summary>
        /// Rescans from the bundled database. Only installed games survive, and the result is saved
        /// as the detected list for the next start. A scan that fails leaves the saved list as it was.
        /// </summary>
        public void FindGames()
        {
            this.Clear();

            if (this.LoadGameConfig(this.gamesDatabase))
                this.SaveGameConfig();
        }
        /// <summary>
        /// Clears the status when any listed game ends, whether or not it is the game currently
        /// shown.
        /// </summary>
        void procWatcher_ProcessDeleted(Win32_Process proc)
        {
            foreach (Game g in this.games.Values)
            {
                // Names are compared without regard to case, but the command-line test below is
                // case-sensitive.
                if (proc.Name.ToUpper() == g.processName.ToUpper())
                {
                    // A game with a command-line filter matches only if the process command line
                    // contains it. Otherwise the search moves on to the next entry with that
                    // executable.
                    if (g.cmdLine != "")
                    {
                        if (proc.CommandLine.Contains(g.cmdLine))
                        {
                            parent.ClearGame();
                            break;
                        }
                        else
                            continue;
                    }
                    else
                    {
                        parent.ClearGame();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same matching rules as the stop handler. The first match sets the status and ends the
        /// search.
        /// </summary>
        void procWatcher_ProcessCreated(Win32_Process proc)
        {
            foreach (Game g in this.games.Values)
            {
                if (proc.Name.ToUpper() == g.processName.ToUpper())
                {
                    if (g.cmdLine != "")
                    {
                        if (proc.CommandLine.Contains(g.cmdLine))
                        {
                            parent.SetGame(g.gameName);
                            break;
                        }
                        else
                            continue;
                    }
                    else
                    {
                        parent.SetGame(g.gameName);
                        break;
                    }
                }
            }
        }
        public void Clear()
        {
            this.games.Clear();
        }
    }
     class Game
    {
        public string processName;
        public string gameName;
        public string location;
        public string regKey;
        public string regValue;
        /// <summary>
        /// The default "" means the executable name alone identifies the game.
        /// </summary>
        public string cmdLine = "";
        public Game(string processName, string gameName, string location, string regKey, string regValue)
        {
            this.processName = processName;
            this.gameName = gameName;
            this.location = location;
            this.regKey = regKey;
            this.regValue = regValue;
        }
    }
    /// <summary>
    /// Handler signature for the watcher's ProcessCreated and ProcessDeleted events.
    /// </summary>
    public delegate void ProcessEventHandler(Win32_Process proc);
}
