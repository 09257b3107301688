/*
 * Sets up and runs a network diagnosis window. Once the form is first shown, it creates a Worker
 * (passing itself in), fills the server drop-down from the Worker's list and appends three fixed
 * entries. The start button clears old output and hands control to worker.StartDiagnotor. The
 * public methods SetStatus, AddProgress, SetResult, AddResult and OnDiagnotorFinished update the
 * status text, progress bar, result panel and buttons. m_tServerIDList is kept parallel to the
 * drop-down items, so a selected index maps straight to a server ID.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DtwsNetDiagnotor
{
    public partial class DtwsNetDiagnotorForm : Form
    {
        Worker worker;
        /// <summary>
        /// One entry per drop-down item, at the same index; GetSelectServerID relies on the two
        /// lists growing together.
        /// </summary>
        List<int> m_tServerIDList;

        //初始化信息
        public void InitDataOnStart()
        {
            //button无效化
            DiagnotorButton.Enabled = false;
            // Both controls stay disabled while the list is loading, so a run cannot start against
            // a half-filled drop-down.
            ServerListComboBox.Enabled = false;

            SetStatus("正在初始化");

            //创建检查器
            worker = new Worker(this);
            m_tServerIDList = new List<int>();
            //查询服务器列表
            worker.QueryServerList();

            //取得服务器列表
            Dictionary<int, Worker.ServerInfo> tServerInfos = worker.GetServerList();
            // With an empty list no SelectedIndex is set, so only the fixed entries appear and the
            // selection stays at -1 until the user picks one.
            if (tServerInfos.Count != 0)
            {
                int nDefaultID = worker.GetDefaultServerID();
                int nDefaultIndex = 0;
                int nAddCount = 0;
                foreach (KeyValuePair<int, Worker.ServerInfo> kvp in tServerInfos)
                {
                    ServerListComboBox.Items.Add(kvp.Value.szServerName);
                    m_tServerIDList.Add(kvp.Value.nServerID);
                    nAddCount++;
                    // The match is made on the dictionary key, while the stored ID comes from the
                    // value. Example: if the default key is the third pair enumerated, nAddCount
                    // is 3 and nDefaultIndex becomes 2. If no key matches, the first entry is
                    // selected.
                    if (kvp.Key == nDefaultID)
                    {
                        nDefaultIndex = nAddCount - 1;
                    }
                }
               
                // This is set before the fixed entries are added, so the default is always one of
                // the queried servers.
                ServerListComboBox.SelectedIndex = nDefaultIndex;
            }
            //战场的服务器，固定写死
            ServerListComboBox.Items.Add("天梯战场");
            // All three fixed entries share the ID -1, so the ID alone cannot tell them apart;
            // GetSelectServerName gives the entry's text.
            m_tServerIDList.Add(-1);
            ServerListComboBox.Items.Add("瓦岗战场");
            m_tServerIDList.Add(-1);
            ServerListComboBox.Items.Add("阴山战场");
            m_tServerIDList.Add(-1);

            //button恢复
            DiagnotorButton.Enabled = true;
            ServerListComboBox.Enabled = true;
            SetStatus("");
        }

        //诊断结束
        public void OnDiagnotorFinished()
        {
            //button恢复
            DiagnotorButton.Enabled = true;
            ServerListComboBox.Enabled = true;
        }

        public DtwsNetDiagnotorForm()
        {
            InitializeComponent();
            // The handler is attached to the form rather than the panel and decides itself whether
            // the cursor is over the panel.
            this.MouseWheel += new MouseEventHandler(Panel_MouseWheel);
        }

        // Scroll the result panel when the mouse wheel is moved over it.
        private void Panel_MouseWheel(object sender, MouseEventArgs e)
        {
            // Make sure the mouse is within the control we are scrolling.
            Point cursor_local_position = new Point(e.X, e.Y);

            // e.X and e.Y are relative to the form's client area. Adding the client origin's
            // screen position converts them to screen coordinates: an origin at (100,200) and a
            // cursor at (20,150) give (120,350).
            Point pt = this.PointToScreen(Point.Empty);
            cursor_local_position.Offset(pt.X, pt.Y);

            if (this.ResultPanel.RectangleToScreen(this.ResultPanel.DisplayRectangle).Contains(cursor_local_position))
            {
                // Delta is positive when the wheel is rolled away from the user. Subtracting it
                // moves the view up: a value of 300 with a delta of 120 scrolls to 180.
                ResultPanel.AutoScrollPosition = new Point(0, this.ResultPanel.VerticalScroll.Value - e.Delta);       
            }
        }

        //设置状态文字
        public void SetStatus(string szStatus)
        {
            StatusLabel.Text = szStatus;
        }

        //设置当前进度（增量操作）
        public void AddProgress(int nValue)
        {
            // The sum is clamped to the bar's range: with Value 95, Maximum 100 and an increment
            // of 10 it becomes 100, and a large negative increment stops at Minimum.
            nValue = DiagnotorProgress.Value + nValue;
            nValue = Math.Min(DiagnotorProgress.Maximum, nValue);
            nValue = Math.Max(DiagnotorProgress.Minimum, nValue);
            DiagnotorProgress.Value = nValue;
        }

        //设置测试结果
        public void SetResult(string szResult, int nLinkBegin = 0, int nLinkLength = 0, string szLink = "")
        {
            // Old labels are removed and disposed with their fonts; an empty text still adds one
            // empty label.
            Control[] tOldLabels = new Control[ResultPanel.Controls.Count];
            // The labels are copied out first because Clear empties the collection that the loop
            // needs.
            ResultPanel.Controls.CopyTo(tOldLabels, 0);
            ResultPanel.Controls.Clear();
            foreach (Control tLabel in tOldLabels)
            {
                tLabel.Dispose();
                // Each label's Font was created for that label alone in AddResult, so it is
                // released along with the label.
                tLabel.Font.Dispose();
            }
            AddResult(szResult, nLinkBegin, nLinkLength, szLink);
        }
        public void AddResult(string szResult, int nLinkBegin = 0, int nLinkLength = 0, string szLink = "")
        {
            LinkLabel tNewLabel = new LinkLabel();
            // A leading '#' marks a heading; every '#' in the text is then removed, not only the
            // first one.
            if (szResult.StartsWith("#"))
            {
                tNewLabel.Text = szResult.Replace("#", "");
                tNewLabel.Font = new System.Drawing.Font(tNewLabel.Font.FontFamily, 12, FontStyle.Bold | FontStyle.Underline);
            }
            else
            {
                tNewLabel.Text = szResult;
                tNewLabel.Font = new System.Drawing.Font(tNewLabel.Font.FontFamily, 9, FontStyle.Regular);
            }
            // The defaults (0,0) give a label with no link part. The Tag keeps the target that
            // LinkLabel_LinkClicked passes to the Worker.
            tNewLabel.LinkArea = new LinkArea(nLinkBegin, nLinkLength);
            tNewLabel.LinkClicked += LinkLabel_LinkClicked;
            tNewLabel.Tag = szLink;
            tNewLabel.Dock = DockStyle.Top;
            this.ResultPanel.Controls.Add(tNewLabel);
            // Top-docked controls are laid out from the back of the z-order, so bringing the new
            // label to the front places it below the earlier ones, in the order they were added.
            tNewLabel.BringToFront();
            // AutoScrollPosition stops at the last line; Mono's VerticalScroll.Value would scroll past it.
            ResultPanel.AutoScrollPosition = new Point(0, ResultPanel.VerticalScroll.Maximum);
        }

        private void LinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            LinkLabel tSender = sender as LinkLabel;
            worker.OpenSolution(tSender.Tag.ToString());
        }

        public int GetSelectServerID()
        {
            int nIndex = ServerListComboBox.SelectedIndex;
            // With nothing selected, 0 is returned instead of indexing the list.
            if (nIndex < 0) return 0;
            return m_tServerIDList[nIndex];
        } 
        public string GetSelectServerName()
        {
            if (ServerListComboBox.SelectedItem == null) return "";
            return ServerListComboBox.SelectedItem.ToString();
        }

        //开始检测按钮
        void DiagnotorButton_Click(object sender, EventArgs e)
        {
           
            // Old results and progress are cleared before the Worker starts.
            SetResult("");
            SetStatus("");
            DiagnotorButton.Enabled = false;
            ServerListComboBox.Enabled = false;
            this.Focus();
            DiagnotorProgress.Value = 0;
            
            worker.StartDiagnotor();
    
        }

        void DtwsNetDiagnotorForm_Click(object sender, EventArgs e)
        {
            this.Focus();
        }

        private void DiagnotorProgress_Click(object sender, EventArgs e)
        {
        }

        private void DtwsNetDiagnotorForm_Load(object sender, EventArgs e)
        {

        }

        private void DtwsNetDiagnotorForm_OnShown(object sender, EventArgs e)
        {
            // Loading happens on Shown rather than Load, so the window and its status text are
            // visible during the query.
            InitDataOnStart();
        }

        private void DtwsNetDiagnotorForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            worker.deleteTempFile();
            // Environment.Exit ends the whole process, including any threads still running, right
            // after temporary files are deleted.
            Environment.Exit(0);
        }

    }
}
