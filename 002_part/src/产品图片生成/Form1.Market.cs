/*
 * Part of the main form holding small UI handlers: it resets the list views and tab, opens the
 * Temu dialog modally with this form's config, exposes the account status label, and disposes
 * designer components.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ads;
using System.IO;
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System.Management;

namespace 产品图片生成
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Leaves both list views empty and returns MainTabs to its first page, index 0.
        /// </summary>
        private void ResetView(object sender, EventArgs e)
        {
            // 清空图片列表
            ProductListView.Items.Clear();
            ImageListView.Items.Clear();
            // 设置默认选项卡
            MainTabs.SelectedIndex = 0;
        }

        public List<FileInfo> GetTP(string pt)
        {
            // Passes pt straight to WELNEREXImage.ListFiles with no checks here.
            return WELNEREXImage.ListFiles(pt);
        }

        private void OpenTemuToolbar(object sender, EventArgs e)
        {
            // ShowDialog is modal, so this handler returns only after the dialog closes.
            new TemuTPSCForm() { config = this.config }.ShowDialog();
        }

        private void OpenTemuForm(object sender, EventArgs e)
        {
            new TemuTPSCForm() { config = this.config }.ShowDialog();
        }

        private void OpenTemuFormWithUser(object sender, EventArgs e)
        {
            // 打开TemuTPSCForm并传递用户信息和配置
            new TemuTPSCForm() { CurrentUser = this.user, config = this.config }.ShowDialog();
        }

        private void OpenTemuFormFromMenu(object sender, EventArgs e)
        {
            new TemuTPSCForm() { config = this.config }.ShowDialog();
        }

        private void HandleNoAction(object sender, EventArgs e)
        {
        }

        public ToolStripStatusLabel GetAccountStatusLabel()
        {
            return AccountStatusLabel;
        }

        // 释放资源
        protected override void Dispose(bool disposing)
        {
            // components can be null, so it is checked first.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Runs whether or not disposing is true.
            base.Dispose(disposing);
        }
    }
}
