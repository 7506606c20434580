/*
 * Runs the login window. On load it fills in remembered credentials, computes a machine code and
 * shows the product version. On the button click it validates input, saves or clears the
 * remembered credentials, configures the API transport and server settings, and calls
 * WELNEREXLogin.Login. A successful result becomes a User object and the Session field, the server
 * config receives the returned user id, background syncs start, and DoFlowAfterLogin passes user
 * and Session to a new Form1 before hiding this form. ApplyCategorySessionConfig must run before
 * DoFlowAfterLogin so that Session is set.
 */
using System;
using System.Windows.Forms;
using Annotations;
using ads;
using System.Drawing;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Security.Principal;
using System.Text;
using Localization;

namespace 产品图片生成
{
    public class LogForm : Form
    {
        private string ggao = "";
        private string Version = "";
        public User user;
        private WELNEREXLoginResult Session;
        private string mcode = "";
        private System.ComponentModel.IContainer components = null;
        private Label lblbanben;
        private Label lblzhuangtai;
        private TextBox txtmm;
        private Label lblmm;
        private TextBox txtyhm;
        private Label lblyhm;
        private Button button1;
        private Label label3;
        private CheckBox cbjzmm;
        private Label label4;
        private Label label5;

        public LogForm()
        {
            InitializeComponent();
            TimingLog.Log(Strings.mI());
        }

        private void LogForm2_Load(object sender, EventArgs e)
        {
            CheckForIllegalCrossThreadCalls = false;
            AppGuard.Run("表单加载:设置UI风格", delegate { LoadRememberedCredentials(); });
            // The trailing ?? "" keeps mcode non-null even if the guarded call yields null.
            mcode = AppGuard.Get("表单加载:计算机码", () => WELNEREXMachineCode.GenerateMachineCode(), "") ?? "";
            // Assigning a delegate rather than a value means each use of MachineCodeProvider runs
            // GenerateMachineCode again.
            try { WELNEREXLogin.MachineCodeProvider = () => WELNEREXMachineCode.GenerateMachineCode(); } catch { }
            // An empty machine code only shows a hint; login can still proceed, and user.mcode is
            // then empty.
            if (string.IsNullOrEmpty(mcode))
            {
                try { ShowStatus("请检查：管理工具 -> 调试服务器设置中的映射 IP/端口；客户端使用外网映射访问时必须是客户端电脑本机 IP。"); } catch { }
            }
            Version = AppGuard.Get("表单加载:读取版本号", () => Application.ProductVersion, "") ?? "";
            AppGuard.Run("表单加载:读取记住的账号密码", delegate { lblbanben.Text = Version; });
            AppGuard.Run("表单加载:界面中文化", delegate
            {
                try { TabLayoutHelper.StylePrimaryButton(button1); } catch { }
                try { lblmm.ForeColor = Theme.TextSecondary; } catch { }
                try { lblyhm.ForeColor = Theme.TextSecondary; } catch { }
            });
        }

        private void LoadRememberedCredentials()
        {
            try
            {
                txtyhm.Text = Properties.Settings.Default.RememberedUsername ?? "";
                txtmm.Text = UnprotectPassword(Properties.Settings.Default.RememberedPassword ?? "");
                // The checkbox state is inferred from a saved username, since
                // SaveRememberedCredentials clears both values whenever the box is unchecked.
                cbjzmm.Checked = !string.IsNullOrEmpty(txtyhm.Text);
            }
            catch (Exception ex)
            {
                try { AppGuard.Note("加载记住密码失败:" + ex.Message); } catch { }
            }
        }

        private void SaveRememberedCredentials()
        {
            try
            {
                if (cbjzmm.Checked)
                {
                    Properties.Settings.Default.RememberedUsername = txtyhm.Text;
                    Properties.Settings.Default.RememberedPassword = ProtectPassword(txtmm.Text);
                }
                else
                {
                    Properties.Settings.Default.RememberedUsername = "";
                    Properties.Settings.Default.RememberedPassword = "";
                }
                // Save runs after clearing too, so unchecking the box erases previously remembered
                // credentials from the stored settings.
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                try { AppGuard.Note("保存记住密码失败:" + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Encrypts with Windows DPAPI in CurrentUser scope, so only the same Windows account can
        /// decrypt it. Base64 turns the bytes into text for the settings, and an empty password is
        /// stored as an empty string.
        /// </summary>
        private static string ProtectPassword(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        internal static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            // Base64 or decryption failures, including data protected under another Windows
            // account, fall through to return the stored text unchanged.
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                // 兼容早期以明文保存的密码
                return stored;
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Only the username is trimmed; spaces around the password are kept and sent as typed.
            string strUserName = txtyhm.Text.Trim();
            string strPassword = txtmm.Text;
            if (string.IsNullOrEmpty(strUserName) || string.IsNullOrEmpty(strPassword))
            {
                ShowStatus("请输入用户名和密码！");
                return;
            }

            // Credentials are saved before the login call, so the remembered values change even
            // when login fails.
            SaveRememberedCredentials();
            try
            {
                BootstrapClient.ClearCache();
                ShowStatus("正在登录...");
                WELNEREXLogin.Transport = ApiSession.Send;
                // Transport and configuration are set before WELNEREXLogin.Login, and the config is
                // reloaded on every click, so edits between attempts take effect.
                ApiSession.Configure(WELNEREXServerConfig.Load(Application.StartupPath));

                WELNEREXLoginResult result = WELNEREXLogin.Login(strUserName, strPassword);
                if (result == null || !result.Ok)
                {
                    string err = result == null ? "登录失败" : result.Error;
                    // A null result and a failed result without error text both fall back to the
                    // same generic message, shown in the status label and in a modal box.
                    if (string.IsNullOrEmpty(err)) err = "登录失败";
                    ShowStatus("登录失败：" + err);
                    MessageBox.Show(err, "登录失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                user = new User();
                user.zh = strUserName;
                user.pass = strPassword;
                user.mcode = mcode;
                user.sfdq = (result.IsVip == 0);
                user.viptmshow = string.IsNullOrEmpty(result.VipExpireTime) ? "" : result.VipExpireTime;
                // Math.Round rounds halves to even: 2.5 points become 2 and 3.5 become 4.
                try { user.point = (int)Math.Round(result.Points, 0); } catch { }

                ApplyCategorySessionConfig(result);

                // The uid passes through MaskId, and expiry and points are logged as fixed Strings
                // texts rather than their values.
                AppGuard.Note("表单登录:登录成功 uid=" + WELNEREXSealed.MaskId(result.Uid) + " 会员=" + (result.IsVip == 1 ? "VIP" : "非VIP") + " 到期=" + (string.IsNullOrEmpty(result.VipExpireTime) ? "无" : Strings.mS()) + " 积分=" + (result.Points > 0 ? Strings.mt() : "无"));

                DoFlowAfterLogin();
            }
            catch (Exception ex)
            {
                // An exception from any step, including Login itself, ends in a one-line status
                // text and no message box.
                AppGuard.Log("表单登录:登录流程", ex);
                ShowStatus("登录失败：" + AppGuard.OneLine(ex));
            }
        }

        private void ApplyCategorySessionConfig(WELNEREXLoginResult result)
        {
            try
            {
                // The config is loaded again here. The user id and any non-empty user name are
                // written into it and saved before ApiSession is reconfigured with the updated
                // copy.
                WELNEREXServerConfig config = WELNEREXServerConfig.Load(Application.StartupPath);
                config.UserId = result.Uid;
                if (!string.IsNullOrEmpty(result.UserName)) config.User = result.UserName;
                config.Save(Application.StartupPath);
                ApiSession.Configure(config);
                Form1.SchemeCategorySync.StartBackground();
            }
            catch (Exception ex)
            {
                AppGuard.Log("表单登录:应用云端方案目录", ex);
            }

            // Separate try blocks keep a config failure from blocking the session write, and
            // Session is assigned in either case.
            try
            {
                ClientSession.Write(result);
            }
            catch (Exception ex2)
            {
                AppGuard.Log("表单登录:写入客户端会话", ex2);
            }
            Session = result;

            ShowStatus("登录成功");

            // 登录后在后台线程刷新 AI 项目列表，不阻塞 UI。
            try { Task.Run(new Action(delegate { AiProjects.TryRefresh(); })); } catch { }
            // 登录后启动方案规则后台同步，失败不影响进入主程序。
            try { BootstrapClient.StartBackgroundSync(); }
            catch (Exception exBootstrap) { AppGuard.Note("表单登录:启动方案规则后台同步失败:" + exBootstrap.Message); }
        }

        // 登录后：打开主窗体，隐藏登录窗体
        private void DoFlowAfterLogin()
        {
            Form1 form = null;
            // Failure is detected both by AppGuard.Run returning false and by form still being
            // null after the delegate.
            if (!AppGuard.Run("登录流程:创建主窗体", delegate
            {
                form = new Form1();
                form.user = user;
                form.Session = Session;
            }) || form == null)
            {
                ShowStatus("登录完成，但主窗体创建失败");
                return;
            }

            if (!AppGuard.Run("登录流程:显示主窗体", delegate
            {
                form.Show();
                this.Hide();
            }))
            {
                // If showing fails, the new window is disposed and this form stays visible with a
                // status message.
                try { if (form != null && !form.IsDisposed) form.Dispose(); } catch { }
                ShowStatus("登录完成，但显示主窗体失败");
            }
        }

        private void ShowStatus(string s)
        {
            lblzhuangtai.Text = s;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places controls at fixed pixel positions, takes control names and most texts from
        /// Strings, and wires button1.Click to the login handler and Load to LogForm2_Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblbanben = new Label();
            this.lblzhuangtai = new Label();
            this.txtmm = new TextBox();
            this.lblmm = new Label();
            this.txtyhm = new TextBox();
            this.lblyhm = new Label();
            this.button1 = new Button();
            this.label3 = new Label();
            this.cbjzmm = new CheckBox();
            this.label4 = new Label();
            this.label5 = new Label();
            this.SuspendLayout();
            // 
            // lblbanben
            // 
            this.lblbanben.AutoSize = true;
            this.lblbanben.ForeColor = Color.Blue;
            this.lblbanben.Location = new Point(112, 306);
            this.lblbanben.Name = Strings.my();
            this.lblbanben.Size = new Size(11, 12);
            this.lblbanben.TabIndex = 39;
            this.lblbanben.Text = Strings.aU();
            // 
            // lblzhuangtai
            // 
            this.lblzhuangtai.AutoSize = true;
            this.lblzhuangtai.Location = new Point(100, 276);
            this.lblzhuangtai.Name = Strings.mZ();
            this.lblzhuangtai.Size = new Size(0, 12);
            this.lblzhuangtai.TabIndex = 38;
            // 
            // txtmm
            // 
            this.txtmm.Location = new Point(100, 142);
            this.txtmm.Name = Strings.mz();
            this.txtmm.PasswordChar = '*';
            this.txtmm.Size = new Size(250, 21);
            this.txtmm.TabIndex = 34;
            // 
            // lblmm
            // 
            this.lblmm.AutoSize = true;
            this.lblmm.Font = new Font(Strings.NA(), 9F, FontStyle.Bold, GraphicsUnit.Point, 134);
            this.lblmm.Location = new Point(40, 146);
            this.lblmm.Name = Strings.JH();
            this.lblmm.Size = new Size(44, 12);
            this.lblmm.TabIndex = 36;
            this.lblmm.Text = Strings.Na();
            // 
            // txtyhm
            // 
            this.txtyhm.Location = new Point(100, 106);
            this.txtyhm.Name = Strings.NB();
            this.txtyhm.Size = new Size(250, 21);
            this.txtyhm.TabIndex = 33;
            // 
            // lblyhm
            // 
            this.lblyhm.AutoSize = true;
            this.lblyhm.Font = new Font(Strings.NA(), 9F, FontStyle.Bold, GraphicsUnit.Point, 134);
            this.lblyhm.Location = new Point(40, 110);
            this.lblyhm.Name = Strings.JK();
            this.lblyhm.Size = new Size(44, 12);
            this.lblyhm.TabIndex = 37;
            this.lblyhm.Text = Strings.Nb();
            // 
            // button1
            // 
            this.button1.Location = new Point(100, 184);
            this.button1.Name = Strings.NC();
            this.button1.Size = new Size(250, 42);
            this.button1.TabIndex = 35;
            this.button1.Text = Strings.Nc();
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(40, 306);
            this.label3.Name = Strings.JF();
            this.label3.Size = new Size(65, 12);
            this.label3.TabIndex = 32;
            this.label3.Text = Strings.ND();
            // 
            // cbjzmm
            // 
            this.cbjzmm.AutoSize = true;
            this.cbjzmm.Location = new Point(100, 240);
            this.cbjzmm.Name = Strings.Nd();
            this.cbjzmm.Size = new Size(72, 16);
            this.cbjzmm.TabIndex = 40;
            this.cbjzmm.Text = Strings.NE();
            this.cbjzmm.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(40, 330);
            this.label4.Name = Strings.JG();
            this.label4.Size = new Size(65, 12);
            this.label4.TabIndex = 32;
            this.label4.Text = Strings.Ne();
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.ForeColor = Color.Blue;
            this.label5.Location = new Point(112, 330);
            this.label5.Name = Strings.kG();
            this.label5.Size = new Size(11, 12);
            this.label5.TabIndex = 39;
            this.label5.Text = Strings.aU();
            // 
            // LogForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(468, 356);
            this.Controls.Add(this.cbjzmm);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.lblbanben);
            this.Controls.Add(this.lblzhuangtai);
            this.Controls.Add(this.txtmm);
            this.Controls.Add(this.lblmm);
            this.Controls.Add(this.txtyhm);
            this.Controls.Add(this.lblyhm);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Name = Strings.NF();
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = Strings.Nf();
            this.Load += new EventHandler(this.LogForm2_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
