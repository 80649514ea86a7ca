using System;
using System.Windows.Forms;

namespace WLMGS
{
    public partial class Settings : Form
    {
        GamesDetector gd;
        public Settings(GamesDetector gd)
        {
            this.InitializeComponent();
            this.gd = gd;
        }

        /// <summary>
        /// Reruns detection, which replaces the table the watcher uses and, when it succeeds,
        /// rewrites DetectedGames.xml, then rebuilds the list from the new table.
        /// </summary>
        private void btnDetect_Click(object sender, EventArgs e)
        {
            this.gd.FindGames();
            this.lstGames.Items.Clear();
            foreach (string k in this.gd.games.Keys)
            {
                lstGames.Items.Add(((Game)this.gd.games[k]).gameName);
            }
        }

        private void Settings_Load(object sender, EventArgs e)
        {
            this.lstGames.Items.Clear();
            foreach (string k in this.gd.games.Keys)
            {
                lstGames.Items.Add(((Game)this.gd.games[k]).gameName);
            }
        }

        private void lstGames_SelectedIndexChanged(object sender, EventArgs e)
        {

        }
    }
}
