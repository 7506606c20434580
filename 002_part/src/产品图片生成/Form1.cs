/*
 * Windows Forms logic that loads product records, scheme categories, folder settings and
 * server-side data into the main window's lists, then builds and queues image generation jobs on
 * the thread pool. ReloadAllData drives loading: LoadPlcms fills Products, schemeCategories and
 * the category combo box, and the matching helpers (GetPLCMbyPLMC, FindMbxxForPlcm,
 * FindMbxxInList, NamesMatch) pair product records with batch configurations. The list-view
 * fillers turn batchItems and batchesByKey into rows whose Tag holds the source entry. StartJob
 * and OnGenerateClick build shared state (connectionState, counters) before handing work to
 * background callbacks, and the Session field set by login refresh gates generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using ads;
using System.Threading;
using Newtonsoft.Json;
using 产品图片生成.Properties;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Runtime.CompilerServices;
using Localization;

namespace 产品图片生成
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// 后台静默登录并同步 Session 积分
		/// </summary>
		public bool RefreshPointsFromServerSync(int timeoutMs = 5000)
		{
			// Every failure, including the login call and the lookup of saved credentials, ends as
			// false rather than an exception. The isRefreshing2 flag makes a second call return
			// false while one is running.
			try
			{
				if (isRefreshing2) return false;
				isRefreshing2 = true;
				try
				{
					var u = Settings.Default.RememberedUsername ?? Strings.e();
					// The stored password is kept protected in settings and is unprotected here.
					// Missing values fall back to Strings.e() and then fail the emptiness check
					// below.
					var p = LogForm.UnprotectPassword(Settings.Default.RememberedPassword ?? Strings.e());
					if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p)) return false;
					ApiSession.Configure(WELNEREXServerConfig.Load(Application.StartupPath));
					WELNEREXLogin.Transport = ApiSession.Send;
					var r = WELNEREXLogin.Login(u, p);
					// A reply counts as a login only when it is non-null, Ok and carries a
					// positive Uid.
					if (r == null || !r.Ok || r.Uid <= 0) return false;
					// 检查是否已释放
					if (this.IsDisposed || !this.IsHandleCreated) return false;
					// With no session yet, the reply becomes the session. If the session belongs
					// to another Uid it is left unchanged, yet true is still returned and the
					// display refresh is still posted.
					if (Session == null) Session = r;
					else if (Session.Uid == r.Uid)
					{
						Session.Points = r.Points;
						Session.VipExpireTime = r.VipExpireTime;
						Session.IsVip = r.IsVip;
						Session.AsstQuota = r.AsstQuota;
					}
					// The result is marshalled to the UI thread with BeginInvoke, so this method
					// can run off the UI thread. A failed post is ignored.
					try { this.BeginInvoke((MethodInvoker)RefreshPointsDisplay); }
					catch { }
					return true;
				}
				finally
				{
					// Cleared in finally so that an exception or an early return cannot leave
					// later refreshes blocked.
					isRefreshing2 = false;
				}
			}
			catch { return false; }
		}

		/// <summary>
		/// VipExpireTime wins when it parses as a date. Only when it is empty or unparsable does
		/// the Unix-seconds ExpireTime decide. With neither, or on any exception, the session is
		/// invalid.
		/// </summary>
		bool IsSessionValid()
		{
			try
			{
				if (Session == null || !Session.Ok) return false;
				DateTime exp;
				if (!string.IsNullOrEmpty(Session.VipExpireTime) && DateTime.TryParse(Session.VipExpireTime, out exp))
					return exp > DateTime.Now;
				if (Session.ExpireTime > 0)
				{
					// ExpireTime is read as Unix seconds and compared in local time. For example,
					// 1700000000 is a moment in November 2023, so it is already expired.
					var dto = DateTimeOffset.FromUnixTimeSeconds((long)Session.ExpireTime);
					return dto.LocalDateTime > DateTime.Now;
				}
			}
			catch { }
			return false;
		}

		bool IsSessionExpired()
		{
			if (Session == null || !Session.Ok) return true; // 未登录拦截
			return !IsSessionValid();
		}

        /// <summary>
        /// Runs five independent steps, each in its own try block. A failure adds an error line to
        /// loadMsgs and does not stop later steps, and one message box shows every line at the end.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private void ReloadAllData()
		{
			List<string> loadMsgs = new List<string>();

			string appPath = Application.StartupPath;
			//加载配置
			try
			{
				// schemeCategories and categoryComboBox are cleared here because LoadPlcms appends
				// to both rather than replacing them.
				schemeCategories.Clear();
				categoryComboBox.Items.Clear();
				categoryComboBox.SelectedIndex = -1;
				Products = LoadPlcms(true);
				int plcm_cnt = Products != null ? Products.Count : 0;
				plcmComboBox.Items.Clear();
				plcmComboBox.SelectedIndex = -1;
				// Index 0 is a placeholder entry. runnablePlcms[i] lines up with combo index i +
				// 1, which StartJob relies on.
				plcmComboBox.Items.Add(Strings.gF());
				runnablePlcms.Clear();
				if (Products != null)
				{
					foreach (var pl in Products)
					{
						// GetXX throwing marks a broken record, which is left out of the runnable
						// list but still counted in plcm_cnt.
						try { pl.GetXX(); }
						catch { continue; } // 跳过损坏节点
						if (pl.ProductCode != null && pl.ProductCode.Length > 0)
						{
							runnablePlcms.Add(pl);
							plcmComboBox.Items.Add(pl.ProductName + Strings.bZ() + pl.Ratio);
						}
					}
				}
				plcmComboBox.SelectedIndex = 0;
				loadMsgs.Add(Strings.gn() + plcm_cnt.ToString() + Strings.gO());
			}
			catch (Exception ex)
			{
				loadMsgs.Add(Strings.go() + ex.Message + Strings.ao());
			}

			try
			{
				// This step must come before the server sync below, which walks the folder now
				// held in rootPathBox.Text.
				rootPathBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gP()));
				SourceDirBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gp()));
				TargetDirBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.f()));
				filterBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.G()));
				NoteBox.Text = config.get(Strings.gQ());
				imagePathBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gq()));
				MappingDirBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gR()));
				CategoryBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gr()));
				exportTextBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gS()));
				backgroundPathBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gs()));
				fontPathBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gT()));
				heightTextBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gt()));
				fallbackPathBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gU()));
				cachePathBox.Text = WELNEREXPathFix.FixUnc(config.get(Strings.gu()));
				loadMsgs.Add(Strings.gV());
			}
			catch (Exception ex)
			{
				loadMsgs.Add(Strings.gv() + ex.Message + Strings.ao());
			}
			try
			{
				categoryComboBox2.Items.Clear();
				categoryComboBox2.SelectedIndex = -1;
				categories.Clear();
				LoadDataFolderState();
				loadMsgs.Add(Strings.gW() + categories.Count.ToString() + Strings.gw());
			}
			catch (Exception ex)
			{
				loadMsgs.Add(Strings.gX() + ex.Message + Strings.ao());
			}

			try
			{
				long projUid = 0; try { projUid = WELNEREXServerConfig.Load(appPath).UserId; } catch { }
				if (projUid > 0)
				{
					var store = new WELNEREXStore(ApiSession.Send, null);
					int remote = 0;
					var blob = store.LoadBlobServer(projUid, out remote, all: false);
					var byKey = new Dictionary<string, WELNEREX>();
					foreach (var t in blob)
					{
						if (t == null) continue;
						// The key joins trimmed category, name and variant with Strings.eM(). When
						// two records share a key, the later one overwrites the earlier.
						string k = (t.ProductCategory ?? Strings.e()).Trim() + Strings.eM() + (t.ProductName ?? Strings.e()).Trim() + Strings.eM() + (t.Variant ?? Strings.e()).Trim();
						byKey[k] = t;
					}
					int hyMatched = 0;
					string bd = rootPathBox.Text;
					if (Directory.Exists(bd))
					{
						// The root is walked exactly three folder levels deep, matching
						// category\name\variant. For example, root\A\B\C matches a record with
						// category A, name B and variant C, and the matched record is saved into
						// folder C and its index rebuilt.
						foreach (var d1 in Directory.GetDirectories(bd))
						foreach (var d2 in Directory.GetDirectories(d1))
						foreach (var dI in Directory.GetDirectories(d2))
						{
							string k = Path.GetFileName(d1) + Strings.eM() + Path.GetFileName(d2) + Strings.eM() + Path.GetFileName(dI);
							WELNEREX toApply;
							if (byKey.TryGetValue(k, out toApply))
							{
								store.SaveLocal(dI, toApply);
								store.RebuildIndex(dI);
								hyMatched++;
							}
						}
					}
					// Reports the number of records received from the server and the number of
					// local folders they were applied to.
					loadMsgs.Add(Strings.gx() + blob.Count.ToString() + Strings.gY() + hyMatched.ToString() + Strings.gy());
				}
				else
				{
					loadMsgs.Add(Strings.gZ());
				}
			}
			catch (Exception ex)
			{
				loadMsgs.Add(Strings.gz() + ex.Message + Strings.ao());
			}

			try
			{
				long projUid = 0; try { projUid = WELNEREXServerConfig.Load(appPath).UserId; } catch { }
				if (projUid > 0)
				{
					string appCfgStatus;
					int ownApp;
					WELNEREXAppCfg.Pull(ApiSession.Send, projUid, appPath, out appCfgStatus, out ownApp, bestEffort: false);
					loadMsgs.Add(Strings.HA() + appCfgStatus);
				}
				else loadMsgs.Add(Strings.Ha());
			}
			catch (Exception ex) { loadMsgs.Add(Strings.HA() + ex.Message); }

			MessageBox.Show(string.Join(Strings.CA(), loadMsgs.ToArray()), Strings.HB(), MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<ProductRecord3> LoadPlcms(bool refreshCloud = false)
		{
			List<ProductRecord3> ret = new List<ProductRecord3>();
			string appPath = Application.StartupPath;

			HashSet<string> cplbSet = new HashSet<string>();

			foreach (string cpflName in Form1.SchemeCategorySync.GetCached())
			{
				// Names of one character or less are skipped. The HashSet lets each remaining name
				// reach schemeCategories.Add only once.
				if (cpflName.Length <= 1) continue;
				if (cplbSet.Add(cpflName))
				{
					schemeCategories.Add(cpflName, cpflName);
				}
			}
			categoryComboBox.Items.Add(Strings.Hb());
			foreach (string ky in schemeCategories.Keys)
				categoryComboBox.Items.Add(ky);
			categoryComboBox.SelectedIndex = 0;
			string plcmPath = WELNEREXPaths.PlcmFile(appPath);
			if (File.Exists(plcmPath))
			{
				// UnsealFile returns null when the file fails its check. The file is then deleted
				// and an empty string is deserialized in its place.
				string pj = WELNEREXSealed.UnsealFile(plcmPath);
				if (pj == null)
				{
					// 签名不合法或损坏：删除本地文件，不加载
					try { File.Delete(plcmPath); } catch { }
					AppGuard.Note(Strings.HC());
					pj = Strings.e();
				}
				ret = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ProductRecord3>>(pj);

			}
			else
			{
				ret = new List<ProductRecord3>();
			}

			try
			{
				var workArg = new RunCacheRefresher();
				workArg.ServerAddress = appPath;
				// With refreshCloud set, the run cache is refreshed synchronously before records
				// are merged. Otherwise the refresh runs in the background and this method does
				// not wait for it.
				if (refreshCloud)
				{
					try
					{
						var store = new WELNEREXPlcmStore(ApiSession.Send, workArg.ServerAddress);
						string st;
						store.RefreshRunCache(out st);
					}
					catch { }
				}
				else
				{
					Task.Run(workArg.RefreshRunCache);
				}
			}
			catch { }

			// 预热节点映射
			try { for (int i = 0; i < ret.Count; i++) { if (ret[i] != null) ret[i].GetXX(); } } catch { }
			// If the merge fails, the unmerged list is returned and the error is logged.
			try { ret = ProductRecord3.MergeForRun(ret); } catch (Exception ex) { AppGuard.Log(Strings.Hc(), ex); }
			return ret;
		}

        /// <summary>
        /// Returns the first record whose ProductName equals plmc exactly, or whose names match
        /// after NamesMatch normalisation, and null when nothing matches. Products is walked
        /// directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public ProductRecord3 GetPLCMbyPLMC(string plmc)
		{
			ProductRecord3 rt = null;
			foreach (var pl in Products)
			{
				if (pl.ProductName == plmc || NamesMatch(plmc, pl.plname) || NamesMatch(pl.ProductName, plmc))
				{
					rt = pl;
					break;
				}
			}
			return rt;
		}

		// 根据产品名称获取对应的 mbxx
        [MethodImpl(MethodImplOptions.NoInlining)] private BatchConfig FindMbxxForPlcm(ProductRecord3 pL, string kh)
		{
			// Looks only among the batches stored under key kh. A missing key gives null, and so
			// does a key with no batch name matching the record.
			BatchConfig rt = null;
			List<BatchConfig> mbxxlist = GetOrDefault<List<BatchConfig>>(batchesByKey, kh);
			if (mbxxlist == null) return null;
			foreach (var mbxx in mbxxlist)
			{
				if (mbxx.BatchName == pL.ProductName || NamesMatch(mbxx.BatchName, pL.plname))
				{
					rt = mbxx;
					break;
				}
			}
			return rt;
		}
		/// <summary>
		/// Removes every occurrence of two fixed substrings from both names, trims them, and
		/// compares the results. Null or empty input, or a name that becomes empty after
		/// normalisation, never matches, so two blank names do not count as equal.
		/// </summary>
		private static bool NamesMatch(string x, string y)
		{
			if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y)) return false;
			string xn = x.Replace(Strings.HD(), Strings.e()).Replace(Strings.Hd(), Strings.e()).Trim();
			string yn = y.Replace(Strings.HD(), Strings.e()).Replace(Strings.Hd(), Strings.e()).Trim();
			return xn.Length > 0 && xn == yn;
		}

        /// <summary>
        /// Same matching rule as FindMbxxForPlcm, but searches the flat batchItems list instead of
        /// one key's list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private BatchConfig FindMbxxInList(ProductRecord3 pLCM)
		{
			BatchConfig rt = null;
			foreach (BatchConfig mbxx in batchItems)
			{
				if (mbxx.BatchName == pLCM.ProductName || NamesMatch(mbxx.BatchName, pLCM.plname))
				{
					rt = mbxx;
					break;
				}
			}
			return rt;
		}

        [MethodImpl(MethodImplOptions.NoInlining)] private void FillListView(List<ads.PLDY> mbinfo, ListView listView2)
		{
			// Old rows are removed before BeginUpdate. Each row keeps its PLDY in Tag, and a
			// trailing empty cell is added.
			listView2.Items.Clear();
			listView2.BeginUpdate();
			foreach (ads.PLDY _py in mbinfo)
			{
				ListViewItem li = new ListViewItem();
				li.SubItems[0].Text = _py.id.ToString();
				li.SubItems.Add(_py.plmc);
				li.SubItems.Add(_py.cpdm);
				li.SubItems.Add(_py.lmid);
				li.SubItems.Add(_py.dxmlmid);
				li.SubItems.Add(_py.lmmc);
				li.SubItems.Add(Strings.e());
				li.Tag = _py;
				listView2.Items.Add(li);
			}
			listView2.EndUpdate();
		}

        [MethodImpl(MethodImplOptions.NoInlining)] private void BrowseFolder(object sender, EventArgs e)
		{
			using (FolderBrowserDialog folder = new FolderBrowserDialog())
			{
				folder.RootFolder = Environment.SpecialFolder.MyComputer;
				folder.SelectedPath = SourceDirBox.Text;
				if (folder.ShowDialog() == DialogResult.OK)
				{
					// Stores the chosen folder relative to SourceDirBox by removing every
					// occurrence of that text. For example, source D:\src and selection
					// D:\src\Cat\Var give \Cat\Var.
					codeTextBox.Text = string.IsNullOrEmpty(SourceDirBox.Text) ? folder.SelectedPath : folder.SelectedPath.Replace(SourceDirBox.Text, Strings.e());
				}
			}
		}

        [MethodImpl(MethodImplOptions.NoInlining)] private void StartJob(object sender, EventArgs e)
		{
			// A fresh context replaces the previous one even when the checks below end the method
			// early.
			connectionState = new ProcessContext();
			string[] parts = codeTextBox.Text.Split('\\');
			// Needs at least two path segments and a real product rather than the placeholder at
			// index 0. With \Cat\Var, parts are "", Cat and Var, so xl is Cat and bx is Var.
			if (parts.Length < 2 || plcmComboBox.SelectedIndex < 1 || plcmComboBox.SelectedIndex > runnablePlcms.Count) return;
			connectionState.khname = CustomerBox.Text;
			string xl = parts[parts.Length - 2];
			string bx = parts[parts.Length - 1];
			connectionState.xl = xl;
			connectionState.bx = bx;
			connectionState.plcm = runnablePlcms[plcmComboBox.SelectedIndex - 1];
			BatchConfig found = null;
			foreach (BatchConfig mbxx in batchItems)
			{
				// Exact name match only. Unlike FindMbxxInList, NamesMatch is not tried here.
				if (mbxx.BatchName == connectionState.plcm.ProductName)
				{
					found = mbxx;
					break;
				}
			}
			if (found == null)
			{
				MessageBox.Show(Strings.HE() + connectionState.plcm.ProductName + Strings.He());
				return;
			}
			connectionState.mbxx = found;
			connectionState.mb = currentBatch;
			headerLabel.Text = connectionState.khname + Strings.FW() + WELNEREXSemantic.Plname(connectionState.plcm.plname, connectionState.plcm.ProductName);
			infoLabel2.Text = DateTime.Now.ToString(Strings.aC()) + Strings.FW() + connectionState.khname + Strings.FW() + WELNEREXSemantic.Plname(connectionState.plcm.plname, connectionState.plcm.ProductName);
			connectionState.scbcml = TargetDirBox.Text + Strings.FW() + infoLabel2.Text;
			// LoadTA runs on the thread pool and reads connectionState, which must therefore be
			// complete before this line.
			ThreadPool.QueueUserWorkItem(new WaitCallback(LoadTA), Strings.e());
		}

		// 获取某个目录 下的文件名称
        [MethodImpl(MethodImplOptions.NoInlining)] private List<FileInfo> ListImageFiles(string path)
		{
			return WELNEREXImage.ListFiles(path);
		}

		// 根据配置加载详细方案列表
        [MethodImpl(MethodImplOptions.NoInlining)] public void LoadMB()
		{
			MbLoadContext __arg = new MbLoadContext();
			__arg.Owner = this;
			// isBusy keeps a second load from starting while one is in progress. It is reset here
			// only when the folder is missing, and the load itself runs in the background through
			// LoadAndShow.
			if (isBusy == true)
			{
				return;
			}
			isBusy = true;
			batchItems.Clear();
			fileListView.Items.Clear();
			batchesByKey.Clear();
			__arg.FolderPath = WELNEREXPathFix.FixUnc(rootPathBox.Text);
			if (!Directory.Exists(__arg.FolderPath))
			{
				isBusy = false;
				return;
			}
			if (menuStatusLabel1 != null)
				menuStatusLabel1.ToolTipText = Strings.HF();
			Task.Run(__arg.LoadAndShow);
		}

        /// <summary>
        /// Appends rows and does not clear the list. The row number is the current row count plus
        /// one, so numbering continues from existing rows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private void FillMbListView(List<BatchConfig> mbxxs)
		{
			foreach (BatchConfig _mbxx in mbxxs)
			{
				foreach (string _bxzd in _mbxx.BatchMap.Keys)
				{
					TaskBatch _mb = _mbxx.BatchMap[_bxzd];
					foreach (string _ysmb in _mb.TaskMap.Keys)
					{
						// _cc restarts for each task key, so the batch name shows only on the
						// first row of each group.
						int _cc = 0;
						foreach (ImageEntry _mbxq in _mb.TaskMap[_ysmb])
						{
							ListViewItem _list = new ListViewItem();
							_list.SubItems[0].Text = (fileListView.Items.Count + 1).ToString() ?? Strings.e();

							if (_cc == 0)
								_list.SubItems.Add(_mbxx.BatchName);
							else
								_list.SubItems.Add(Strings.e());
							_list.SubItems.Add(_bxzd);
							_list.SubItems.Add(_ysmb);
							_list.SubItems.Add(_mbxq.mbwj != null ? _mbxq.mbwj.DirectoryName : Strings.e());
							_list.SubItems.Add(_mbxq.mbxq.SourceFileName);

							// The count cell adds the pieces of both number fields. Strings.HG()
							// joins the secondary numbers to a non-empty primary list, and
							// Strings.Hf() starts the text when the primary list is empty.
							int __hnrscount = SchemeTemplate.SplitPipe(_mbxq.mbxq.tathnrs).Count;

							int __hnrscount_wbthnr = SchemeTemplate.SplitPipe(_mbxq.mbxq.SecondaryNumbers).Count;
							string hnrss_all = _mbxq.mbxq.tathnrs ?? Strings.e();
							if (__hnrscount_wbthnr > 0)
								hnrss_all = (hnrss_all.Length > 0 ? hnrss_all + Strings.HG() : Strings.Hf()) + _mbxq.mbxq.SecondaryNumbers;
							_list.SubItems.Add((__hnrscount + __hnrscount_wbthnr).ToString());
							_list.SubItems.Add(hnrss_all);
							// A missing mbwj file marks the whole row red with a distinct status
							// text.
							if (_mbxq.mbwj == null)
							{
								_list.ForeColor = Color.Red;
								_list.SubItems.Add(Strings.Hg());
							}
							else
							{
								_list.SubItems.Add(Strings.HH());
							}
							_list.SubItems.Add(Strings.e());
							_list.SubItems.Add(Strings.e());
							_list.SubItems.Add(Strings.e());
							_list.SubItems.Add(Strings.e());
							_list.Tag = _mbxq;
							fileListView.Items.Add(_list);
							_cc++;
						}
					}
				}
			}
		}

        /// <summary>
        /// Same row layout as FillMbListView, with an extra StyleCode cell, built over every key in
        /// batchesByKey.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private void FillAllMbListView()
		{
			foreach (string _kh in batchesByKey.Keys)
			{
				foreach (BatchConfig _mbxx in batchesByKey[_kh])
				{
					foreach (string _bxzd in _mbxx.BatchMap.Keys)
					{
						TaskBatch _mb = _mbxx.BatchMap[_bxzd];
						foreach (string _ysmb in _mb.TaskMap.Keys)
						{
							int _cc = 0;
							foreach (ImageEntry _mbxq in _mb.TaskMap[_ysmb])
							{
								ListViewItem _list = new ListViewItem();
								_list.SubItems[0].Text = (fileListView.Items.Count + 1).ToString() ?? Strings.e();
								if (_cc == 0)
								{
									_list.SubItems.Add(_mbxx.StyleCode);
									_list.SubItems.Add(_mbxx.BatchName);
								}
								else
								{
									_list.SubItems.Add(Strings.e());
									_list.SubItems.Add(Strings.e());
								}

								_list.SubItems.Add(_bxzd);
								_list.SubItems.Add(_ysmb);
								_list.SubItems.Add(_mbxq.mbwj != null ? _mbxq.mbwj.DirectoryName : Strings.e());
								_list.SubItems.Add(_mbxq.mbxq.SourceFileName);

								int __hnrscount = SchemeTemplate.SplitPipe(_mbxq.mbxq.tathnrs).Count;
								int __hnrscount_wbthnr = SchemeTemplate.SplitPipe(_mbxq.mbxq.SecondaryNumbers).Count;
								string hnrss_all = _mbxq.mbxq.tathnrs ?? Strings.e();
								if (__hnrscount_wbthnr > 0)
									hnrss_all = (hnrss_all.Length > 0 ? hnrss_all + Strings.HG() : Strings.Hf()) + _mbxq.mbxq.SecondaryNumbers;
								_list.SubItems.Add((__hnrscount + __hnrscount_wbthnr).ToString());
								_list.SubItems.Add(hnrss_all);
								if (_mbxq.mbwj == null)
								{
									_list.ForeColor = Color.Red;
									_list.SubItems.Add(Strings.Hg());
								}
								else
								{
									_list.SubItems.Add(Strings.HH());
								}
								_list.SubItems.Add(Strings.e());
								_list.SubItems.Add(Strings.e());
								_list.SubItems.Add(Strings.e());
								_list.SubItems.Add(Strings.e());
								_list.Tag = _mbxq;
								fileListView.Items.Add(_list);
								_cc++;
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// A missing file gives an empty list. Lines containing the header marker are skipped, and
        /// each other line is split on commas into a NumberSet, read with the system default
        /// encoding.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private List<NumberSet> ReadMbxqFile(string filepath)
		{
			List<NumberSet> mbxqlist = new List<NumberSet>();

			if (File.Exists(filepath))
			{
				string[] lines = File.ReadAllLines(filepath, Encoding.Default);
				foreach (string line in lines)
				{
					if (line.IndexOf(Strings.Hh()) == -1)//排除表头
					{
						NumberSet mbxq = new NumberSet(line.Split(','));
						mbxqlist.Add(mbxq);
					}
				}
			}
			return mbxqlist;
		}

        /// <summary>
        /// Returns the first file whose name equals the entry's SourceFileName, or null if none
        /// does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private ProjectFile FindMbwjByName(List<ProjectFile> mbwjlist, NumberSet mBXQ)
		{
			ProjectFile rt = null;
			foreach (ProjectFile mbwj in mbwjlist)
			{
				if (mbwj.FileName == mBXQ.SourceFileName)
				{
					rt = mbwj;
					break;
				}
			}
			return rt;
		}

        /// <summary>
        /// Searches the groups in dictionary enumeration order and returns the first match. flag
        /// stops the outer loop once a match is found.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private ProjectFile FindMbwjInGroups(Dictionary<string, List<ProjectFile>> cpflmbwjlist, NumberSet mBXQ)
		{
			ProjectFile rt = null;

			foreach (string key in cpflmbwjlist.Keys)
			{
				int flag = 0;
				foreach (ProjectFile _mbwj in cpflmbwjlist[key])
				{
					if (_mbwj.FileName == mBXQ.SourceFileName)
					{
						rt = _mbwj;
						flag = 1;
						break;
					}
				}
				if (flag == 1)
					break;
			}
			return rt;
		}

        [MethodImpl(MethodImplOptions.NoInlining)] private void OnGenerateClick(object sender, EventArgs e)
		{
			string precheckErr;
			// The assistant check runs before the session check, so its error is reported first.
			// Either failure ends the click without resetting counters.
			if (!EnsureAssistant(out precheckErr))
			{
				MessageBox.Show(Strings.HI() + precheckErr + Strings.Hi(), Strings.HJ());
				return;
			}
			if (IsSessionExpired()) { MessageBox.Show(Strings.Hj()); return; }
			ResetCounters();
			OnLogLine(Strings.HK());
			// Counters are reset and a log line written before GenerateImages is queued on the
			// thread pool, so the background work starts from cleared totals.
			ThreadPool.QueueUserWorkItem(new WaitCallback(GenerateImages), Strings.e());
        }
	}
}
