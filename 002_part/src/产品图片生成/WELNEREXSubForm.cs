/*
 * Two fixed-size dialogs that show data for the account in ApiSession.Uid. WELNEREXSubForm lists
 * the sub entries returned by AiJobClient.SubList and lets the user add one by name or delete the
 * selected one, reloading the list after each successful change and reporting each outcome in a
 * coloured status label. WELNEREXLedgerForm merges server ledger entries with this uid's local
 * AIHistory rows, at most 100 of each, into one ten-column list and summarises both counts. Both
 * forms load on the Load event and again on Refresh, and both show a notice instead of data when
 * Uid is not positive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace 产品图片生成
{
    /// <summary>
    /// 子标识:列表 / 新增 / 删除。
    /// </summary>
    public class WELNEREXSubForm : Form
    {
        /// <summary>
        /// Each row's Tag holds the sub entry's id as a boxed long, which OnDel unboxes.
        /// </summary>
        ListView subList;
        TextBox nameBox;
        Label statusLabel;
        /// <summary>
        /// True only while LoadList runs; SetStatus returns it.
        /// </summary>
        bool busy;

        public WELNEREXSubForm()
        {
            Text = Localization.Strings.Sb();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(520, 420);
            Font = new Font(Localization.Strings.h(), 9);
            ShowIcon = false;

            Controls.Add(new Label
            {
                Text = Localization.Strings.SC(),
                Location = new Point(12, 12),
                AutoSize = true,
                ForeColor = Color.FromArgb(110, 110, 110)
            });

            subList = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                Location = new Point(12, 38),
                Size = new Size(496, 220)
            };
            // LoadList fills these three columns in this order: name, id, state text.
            subList.Columns.Add(Localization.Strings.Sc(), 180);
            subList.Columns.Add(Localization.Strings.SD(), 90);
            subList.Columns.Add(Localization.Strings.Q(), 90);
            Controls.Add(subList);

            Controls.Add(new Label
            {
                Text = Localization.Strings.Sd(),
                Location = new Point(12, 272),
                AutoSize = true
            });
            nameBox = new TextBox { Location = new Point(12, 296), Width = 240 };
            Controls.Add(nameBox);

            var addBtn = new Button { Text = Localization.Strings.SE(), Location = new Point(262, 294), Width = 72, Height = 26 };
            var delBtn = new Button { Text = Localization.Strings.Se(), Location = new Point(342, 294), Width = 84, Height = 26 };
            var refreshBtn = new Button { Text = Localization.Strings.SF(), Location = new Point(434, 294), Width = 74, Height = 26 };
            Controls.Add(addBtn);
            Controls.Add(delBtn);
            Controls.Add(refreshBtn);

            statusLabel = new Label
            {
                Location = new Point(12, 366),
                AutoSize = true,
                ForeColor = Color.FromArgb(110, 110, 110),
                Text = Localization.Strings.e()
            };
            Controls.Add(statusLabel);

            addBtn.Click += OnAdd;
            delBtn.Click += OnDel;
            refreshBtn.Click += OnRefresh;
            // Loading waits for Load, so the first server call happens when the dialog is shown,
            // not when it is constructed.
            Load += OnFormLoad;
        }

        /// <summary>
        /// Green for ok, red otherwise; the returned value is the current busy flag, not a result
        /// of the update.
        /// </summary>
        private bool SetStatus(string message, bool ok)
        {
            statusLabel.Text = message;
            statusLabel.ForeColor = (ok ? Color.FromArgb(20, 110, 40) : Color.FromArgb(160, 40, 40));
            return this.busy;
        }

        private void LoadList()
        {
            if (ApiSession.Uid <= 0L)
            {
                subList.Items.Clear();
                // This notice row gets no Tag, unlike the rows built from server data.
                subList.Items.Add(new ListViewItem(new string[3] { Localization.Strings.Sf(), Localization.Strings.e(), Localization.Strings.e() }));
                return;
            }
            busy = true;
            try
            {
                // The list is cleared only after SubList returns, so a failing call leaves the
                // previous rows on screen.
                JObject result = AiJobClient.SubList(ApiSession.Uid);
                subList.Items.Clear();
                // A missing or non-array value gives zero rows, and the count message below is
                // still shown.
                JArray subs = ((result[Localization.Strings.SG()] as JArray) ?? new JArray());
                foreach (JToken sub in subs)
                {
                    // A missing id shows as 0, and a state of 0 or missing shows SH, any other
                    // value Sg; for example state 2 gives Sg.
                    ListViewItem item = new ListViewItem(new string[3]
                    {
                        (string)sub[Localization.Strings.FV()] ?? Localization.Strings.e(),
                        ((long?)sub[Localization.Strings.bh()]).GetValueOrDefault().ToString(),
                        ((int?)sub[Localization.Strings.rB()]).GetValueOrDefault() == 0 ? Localization.Strings.SH() : Localization.Strings.Sg()
                    });
                    // Unlike column 1, this cast is non-nullable, so an entry without the id key
                    // throws here and lands in the catch, leaving the rows added so far.
                    item.Tag = (long)sub[Localization.Strings.bh()];
                    subList.Items.Add(item);
                }
                // Both counts come from the top-level result and show 0 when absent.
                SetStatus(Localization.Strings.Sh() + ((int?)result[Localization.Strings.SI()]).GetValueOrDefault() + Localization.Strings.Si() + ((int?)result[Localization.Strings.SJ()]).GetValueOrDefault() + Localization.Strings.Sj(), ok: true);
            }
            catch (Exception ex)
            {
                // A WELNEREXAiJobException passes its Err code to HumanErr; other exceptions pass
                // their message.
                SetStatus(Localization.Strings.SK() + AiJobClient.HumanErr(ex is AiJobClient.WELNEREXAiJobException ? ((AiJobClient.WELNEREXAiJobException)ex).Err : ex.Message), ok: false);
            }
            finally
            {
                // Reset in finally so an exception in the loop cannot leave the flag set.
                busy = false;
            }
        }

        private void OnAdd(object sender, EventArgs e)
        {
            // A null Text is replaced before Trim, and surrounding whitespace is dropped, so a
            // name of only spaces is rejected below.
            string text = (nameBox.Text ?? Localization.Strings.e()).Trim();
            if (text == Localization.Strings.e())
            {
                // Rejected locally; no server call is made.
                this.SetStatus(Localization.Strings.Sk(), false);
                return;
            }
            try
            {
                // Uid is not checked here as it is in LoadList, so the call goes out with whatever
                // value the session holds.
                JObject result = AiJobClient.SubAdd(ApiSession.Uid, text);
                bool added = ((bool?)result[Localization.Strings.SL()]).GetValueOrDefault();
                // Both outcomes use ok: true (green); a refusal appends the server's text from the
                // rj key.
                SetStatus((added ? Localization.Strings.SM() : (Localization.Strings.Sl() + (string)result[Localization.Strings.rj()])), ok: true);
                if (!added)
                {
                    return;
                }
                // The box is cleared and the list reloaded only when SubAdd reports success, so on
                // a failure or an exception the typed name stays.
                nameBox.Text = Localization.Strings.e();
                LoadList();
            }
            catch (Exception ex)
            {
                SetStatus(Localization.Strings.Sm() + AiJobClient.HumanErr(ex is AiJobClient.WELNEREXAiJobException ? ((AiJobClient.WELNEREXAiJobException)ex).Err : ex.Message), ok: false);
            }
        }

        private void OnDel(object sender, EventArgs e)
        {
            if (subList.SelectedItems.Count == 0)
            {
                SetStatus(Localization.Strings.SN(), ok: false);
                return;
            }
            // Only the first selected row is used, and its id comes from the Tag set in LoadList.
            long subId = (long)subList.SelectedItems[0].Tag;
            // Any answer other than Yes cancels without a server call.
            if (MessageBox.Show(Localization.Strings.Sn(), Localization.Strings.Iq(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                // The return value is not read; reaching the next line counts as success.
                AiJobClient.SubDel(ApiSession.Uid, subId);
                SetStatus(Localization.Strings.SO(), ok: true);
                // When the reload succeeds, its count message replaces the SO message just set.
                LoadList();
            }
            catch (Exception ex)
            {
                SetStatus(Localization.Strings.IG() + AiJobClient.HumanErr(ex is AiJobClient.WELNEREXAiJobException ? ((AiJobClient.WELNEREXAiJobException)ex).Err : ex.Message), ok: false);
            }
        }

        private void OnRefresh(object sender, EventArgs e)
        {
            LoadList();
        }

        private void OnFormLoad(object sender, EventArgs e)
        {
            LoadList();
        }
    }

    /// <summary>
    /// AI 账本(任务记录):列表。
    /// </summary>
    public class WELNEREXLedgerForm : Form
    {
        /// <summary>
        /// Holds cloud rows first, then local rows; there is no sorting.
        /// </summary>
        ListView ledgerList;
        /// <summary>
        /// Shows the cloud and local counts plus any cloud error text.
        /// </summary>
        Label summaryLabel;

        public WELNEREXLedgerForm()
        {
            Text = Localization.Strings.So();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(1000, 480);
            Font = new Font(Localization.Strings.h(), 9);
            ShowIcon = false;

            summaryLabel = new Label
            {
                Location = new Point(12, 12),
                AutoSize = true,
                ForeColor = Color.FromArgb(110, 110, 110),
                Text = Localization.Strings.e()
            };
            Controls.Add(summaryLabel);

            ledgerList = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                Location = new Point(12, 36),
                Size = new Size(976, 380)
            };
            ledgerList.Columns.Add(Localization.Strings.BI(), 80);
            ledgerList.Columns.Add(Localization.Strings.Bi(), 70);
            ledgerList.Columns.Add(Localization.Strings.SP(), 105);
            ledgerList.Columns.Add(Localization.Strings.Q(), 65);
            ledgerList.Columns.Add(Localization.Strings.aW(), 40);
            ledgerList.Columns.Add(Localization.Strings.Sp(), 85);
            ledgerList.Columns.Add(Localization.Strings.en(), 150);
            ledgerList.Columns.Add(Localization.Strings.SQ(), 125);
            ledgerList.Columns.Add(Localization.Strings.Bd(), 125);
            ledgerList.Columns.Add(Localization.Strings.Sq(), 85);
            Controls.Add(ledgerList);

            var refreshBtn = new Button { Text = Localization.Strings.SR(), Location = new Point(12, 428), Width = 150, Height = 28 };
            // With CancelButton set below, Esc also closes the dialog with DialogResult.Cancel.
            var closeBtn = new Button { Text = Localization.Strings.MI(), Location = new Point(910, 428), Width = 78, Height = 28, DialogResult = DialogResult.Cancel };
            Controls.Add(refreshBtn);
            Controls.Add(closeBtn);
            CancelButton = closeBtn;

            refreshBtn.Click += OnRefresh;
            Load += OnFormLoad;
        }

        /// <summary>
        /// A null code is treated as the e() value before lookup. When a non-empty code maps to the
        /// bd() value, the raw code is shown instead; otherwise the looked-up name is returned.
        /// </summary>
        private static string FuncLabel(string func)
        {
            string text = func ?? Localization.Strings.e();
            string name = AIName.FuncName(text);
            if (text.Length > 0 && name == Localization.Strings.bd())
            {
                return func;
            }
            return name;
        }

        /// <summary>
        /// Status 5 or 7 gives Sr(); status 4 with Points 3.5 gives 3.5 formatted with X(), while
        /// Points of 0, a negative value or NaN (the !(&gt; 0) test) gives SS(). Null rows and
        /// every other status give d().
        /// </summary>
        private static string PointsText(AIHistoryRow row)
        {
            if (row == null)
            {
                return Localization.Strings.d();
            }
            if (row.Status == 5 || row.Status == 7)
            {
                return Localization.Strings.Sr();
            }
            if (row.Status == 4)
            {
                if (!(row.Points > 0.0))
                {
                    return Localization.Strings.SS();
                }
                return row.Points.ToString(Localization.Strings.X());
            }
            return Localization.Strings.d();
        }

        private void LoadLedger()
        {
            if (ApiSession.Uid <= 0L)
            {
                ledgerList.Items.Clear();
                summaryLabel.Text = Localization.Strings.Sf();
                return;
            }
            ledgerList.Items.Clear();
            // Incremented for each added row but not shown anywhere.
            int total = 0;
            int cloudCount = 0;
            string error = Localization.Strings.e();
            try
            {
                // Requests at most 100 entries for this uid.
                JObject result = AiJobClient.Ledger(ApiSession.Uid, 100);
                JArray entries = (result[Localization.Strings.Ss()] as JArray) ?? new JArray();
                // Set before the loop, so if a row throws partway through, the summary still
                // reports every entry received, not the rows added.
                cloudCount = entries.Count;
                for (int i = 0; i < cloudCount; i++)
                {
                    JToken entry = entries[i];
                    // The id, owner and state casts are non-nullable, so a missing key throws and
                    // stops the remaining cloud rows; the local section below still runs.
                    ledgerList.Items.Add(new ListViewItem(new string[10]
                    {
                        ((long)entry[Localization.Strings.RS()]).ToString(),
                        OwnerLabel(result, (long)entry[Localization.Strings.bh()]),
                        FuncLabel((string)entry[Localization.Strings.RP()]),
                        (int)entry[Localization.Strings.rB()] == 1 ? Localization.Strings.au() : Localization.Strings.ST(),
                        Localization.Strings.IL(),
                        Localization.Strings.d(),
                        Localization.Strings.e(),
                        (string)entry[Localization.Strings.St()] ?? Localization.Strings.e(),
                        Localization.Strings.e(),
                        Localization.Strings.SU()
                    }));
                    total++;
                }
            }
            catch (Exception ex)
            {
                // Captured for the summary rather than shown in a dialog.
                error = Localization.Strings.Su() + AiJobClient.HumanErr(ex is AiJobClient.WELNEREXAiJobException ? ((AiJobClient.WELNEREXAiJobException)ex).Err : ex.Message);
            }
            int localCount = 0;
            // Any failure in reading local history is swallowed by the empty catch; rows added
            // before it stay, and the summary gives no sign of it.
            try
            {
                List<AIHistoryRow> list = AIHistory.All();
                // Scans AIHistory.All() in its own order and stops after 100 rows matching this
                // uid, however many rows it skips.
                for (int j = 0; j < list.Count && localCount < 100; j++)
                {
                    AIHistoryRow row = list[j];
                    if (row.Uid == ApiSession.Uid)
                    {
                        ledgerList.Items.Add(new ListViewItem(new string[10]
                        {
                            row.JobId.ToString(),
                            Localization.Strings.SV(),
                            FuncLabel(row.Func),
                            row.StatusText,
                            row.Status == 5 ? Localization.Strings.Gz() : Localization.Strings.IL(),
                            PointsText(row),
                            row.ErrMsg ?? Localization.Strings.e(),
                            row.CreatedAt ?? Localization.Strings.e(),
                            row.FinishedAt ?? Localization.Strings.e(),
                            Localization.Strings.Sv()
                        }));
                        total++;
                        localCount++;
                    }
                }
            }
            catch
            {
            }
            // error stays at its initial e() value when the cloud call succeeded.
            summaryLabel.Text = Localization.Strings.SW() + cloudCount + Localization.Strings.Sw() + localCount + Localization.Strings.ck() + error + Localization.Strings.ao();
        }

        /// <summary>
        /// Matches the account owner first, then each sub entry by id; for example uid 42 with no
        /// match returns "42". The sub array is read again from the result on each call.
        /// </summary>
        private static string OwnerLabel(JObject result, long uid)
        {
            JArray subs;
            long? ownerUid = (long?)result[Localization.Strings.SX()];
            if (ownerUid.HasValue && ownerUid.Value == uid)
            {
                return Localization.Strings.SV();
            }
            subs = (result[Localization.Strings.SG()] as JArray) ?? new JArray();
            foreach (JToken sub in subs)
            {
                long? subId = (long?)sub[Localization.Strings.bh()];
                // True only when the entry has an id equal to uid; a missing id never matches,
                // even when uid is 0.
                if (subId.GetValueOrDefault() == uid && subId.HasValue)
                {
                    return Localization.Strings.Sx() + (string)sub[Localization.Strings.FV()];
                }
            }
            return uid.ToString();
        }

        private void OnRefresh(object sender, EventArgs e)
        {
            LoadLedger();
        }

        private void OnFormLoad(object sender, EventArgs e)
        {
            LoadLedger();
        }
    }
}
