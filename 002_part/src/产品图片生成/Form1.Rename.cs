/*
 * Builds and exports product image sets from a folder tree. It can create one named folder under
 * eight configured roots, scan a chosen root for folders that hold images, plan renamed copies by
 * category rules, and copy them out. OnScanClick and OnGenerateClick2 both call
 * FindProductFolders, turn each found folder into a ProductImageBatch, and show the batches
 * through FillMbListView or LoadProductAndFileRows. OnSaveSequenceClick then queues
 * CopyProductFiles, which reads the batches back from the imageListView item Tags and finds each
 * file's row in fileListView2 through ImageInfo.index, so generation must come before copying.
 * outputSequence is the shared counter that BuildSequencedName advances and OnSaveSequenceClick
 * persists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using ads;

namespace 产品图片生成
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        #region 创建产品图片存放目录
        /// <summary>
        /// Creates a subfolder named by previewTextBox under eight roots, each resolved against the
        /// application's startup folder by WELNEREXAppCfg.GetAbs. A folder that already exists is
        /// left alone and not counted. Failures are collected per root and reported together in one
        /// warning rather than stopping the loop. SchemeCategorySync.AddCached receives the name
        /// only when no root produced an error, even if some folders were created before another
        /// root failed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnCreateFoldersClick(object sender, EventArgs e)
        {
            // An entry equal to Localization.Strings.e() is refused before any dialog is shown or
            // the disk is touched.
            if (this.previewTextBox.Text == Localization.Strings.e())
            {
                MessageBox.Show(Localization.Strings.IP());
                return;
            }
            string folderName = this.previewTextBox.Text;
            // Nothing is created unless the user answers Yes; any other answer falls through to
            // the final return.
            if (MessageBox.Show(Localization.Strings.iC() + folderName + Localization.Strings.ic(), Localization.Strings.Iq(), MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                string startupPath = System.Windows.Forms.Application.StartupPath;
                // Each pair holds the resolved root path at index 0 and a label at index 1; the
                // label is used only to prefix the error text for that root.
                string[][] targets = new string[][]
                {
                    new string[]
                    {
                        WELNEREXAppCfg.GetAbs(startupPath, Localization.Strings.gP()),
                        Localization.Strings.iD()
                    },
                    new string[]
                    {
                        WELNEREXAppCfg.GetAbs(startupPath, Localization.Strings.gp()),
                        Localization.Strings.Hx()
                    },
                    new string[]
                    {
                        WELNEREXAppCfg.GetAbs(startupPath, Localization.Strings.gt()),
                        Localization.Strings.id()
                    },
                    new string[]
                    {
                        WELNEREXAppCfg.GetAbs(startupPath, Localization.Strings.gU()),
                        Localization.Strings.iE()
                    },
                    new string[]
                    {
                        WELNEREXAppCfg.GetAbs(startupPath, Localization.Strings.gu()),
                        Localization.Strings.ie()
                    },
                    new string[]
                    {
                        WELNEREXAppCfg.GetAbs(startupPath, Localization.Strings.G()),
                        Localization.Strings.iF()
                    },
                    new string[]
                    {
                        WELNEREXAppCfg.GetAbs(startupPath, Localization.Strings.gq()),
                        Localization.Strings.@if()
                    },
                    new string[]
                    {
                        WELNEREXAppCfg.GetAbs(startupPath, Localization.Strings.gs()),
                        Localization.Strings.iG()
                    }
                };
                // createdCount counts new folders only. With eight roots of which three already
                // hold the folder, it ends at 5 and no error is raised.
                int createdCount = 0;
                System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();
                foreach (string[] target in targets)
                {
                    string rootPath = target[0];
                    // A blank resolved root is recorded as an error without touching the disk, and
                    // the remaining roots are still processed.
                    if (string.IsNullOrWhiteSpace(rootPath))
                    {
                        errors.Add(target[1] + Localization.Strings.ig());
                    }
                    else
                    {
                        try
                        {
                            // The root is trimmed before combining, so stray spaces around a
                            // configured path do not become part of the folder path.
                            string folderPath = System.IO.Path.Combine(rootPath.Trim(), folderName);
                            if (!System.IO.Directory.Exists(folderPath))
                            {
                                System.IO.Directory.CreateDirectory(folderPath);
                                createdCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception is swallowed after its message is recorded, so one
                            // failing root does not keep the later roots from being tried.
                            errors.Add(target[1] + Localization.Strings.de() + ex.Message);
                        }
                    }
                }
                // A single error is enough to select the warning branch, which skips both the
                // success message and the cache update.
                if (errors.Count > 0)
                {
                    MessageBox.Show(Localization.Strings.iH() + string.Join(Localization.Strings.CA(), errors.ToArray()), Localization.Strings.ih(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else
                {
                    // A createdCount of 0 means every folder already existed, and the message then
                    // uses ii() instead of reporting a count.
                    MessageBox.Show(Localization.Strings.iI() + ((createdCount > 0) ? (Localization.Strings.iJ() + createdCount.ToString() + Localization.Strings.ij()) : Localization.Strings.ii()));
                    SchemeCategorySync.AddCached(folderName);
                }
            }
            return;
        }
        #endregion

        /// <summary>
        /// Returns productCode + suffix + the current sequence, then advances outputSequence, so
        /// the first call after OnGenerateClick2 sets the counter uses the start number itself.
        /// Example: code "AB", suffix "-" and counter 7 give "AB-7" and leave the counter at 8.
        /// Each call consumes a number whether or not the caller keeps the name.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string BuildSequencedName(string productCode, string suffix)
        {
            string name = productCode + suffix + this.CurrentSequenceText();
            this.outputSequence++;
            return name;
        }

        /// <summary>
        /// Gives the plain decimal text of outputSequence with no padding: 7 gives "7" and 12 gives
        /// "12".
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string CurrentSequenceText()
        {
            return this.outputSequence.ToString();
        }

        #region 扫描出产品图片目录

        /// <summary>
        /// Searches below root for product folders. Root itself is never tested, only its
        /// descendants. The result follows the depth-first order in which CollectProductFolders
        /// visits the GetDirectories results.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private List<DirectoryInfo> FindProductFolders(DirectoryInfo root)
        {
            List<DirectoryInfo> folders = new List<DirectoryInfo>();
            // Recursion starts at depth 0, where the root's direct children are the first folders
            // examined.
            this.CollectProductFolders(root, root, 0, folders);
            return folders;
        }

        /// <summary>
        /// A subfolder that HasImageFiles accepts is added, and its own subfolders are not
        /// searched. Any other subfolder is searched one level deeper. Calls at depths 0 through 8
        /// examine children, so folders up to nine levels below root can be found. The root
        /// argument is passed through unchanged to each recursive call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CollectProductFolders(DirectoryInfo root, DirectoryInfo current, int depth, List<DirectoryInfo> folders)
        {
            // Bounds the recursion, so folders deeper than the ninth level below root are never
            // listed.
            if (depth > 8)
            {
                return;
            }
            DirectoryInfo[] subFolders = null;
            try
            {
                subFolders = current.GetDirectories();
            }
            catch
            {
                // A folder that cannot be listed is skipped silently, together with everything
                // below it, and the folders found so far are kept.
                return;
            }
            for (int i = 0; i < subFolders.Length; i++)
            {
                DirectoryInfo subFolder = subFolders[i];
                if (this.HasImageFiles(subFolder))
                {
                    folders.Add(subFolder);
                }
                else
                {
                    this.CollectProductFolders(root, subFolder, depth + 1, folders);
                }
            }
            return;
        }

        /// <summary>
        /// A folder counts as a product folder when it holds any file matching the IK() marker
        /// pattern, even with no images. It also counts when any file's lowercase extension,
        /// prefixed with z(), equals a lowercased entry of WELNEREXImage.Patterns. Listing or
        /// comparison errors are swallowed and yield false, and CollectProductFolders then tries
        /// that folder's subfolders.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool HasImageFiles(DirectoryInfo folder)
        {
            try
            {
                // The marker check comes first, so a folder with a marker is accepted without
                // scanning its files.
                if (folder.GetFiles(Localization.Strings.IK()).Length != 0)
                {
                    return true;
                }
                foreach (FileInfo file in folder.GetFiles())
                {
                    string extension = file.Extension.ToLowerInvariant();
                    foreach (string pattern in WELNEREXImage.Patterns)
                    {
                        // Both sides are lowercased, so the case of extensions in file names or in
                        // Patterns does not affect the match.
                        if (pattern.ToLowerInvariant() == Localization.Strings.z() + extension)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns the name of folder's parent, or root.Name when folder is null, has no parent, or
        /// Parent throws. Callers pass the product folder's parent, so the result is the product
        /// folder's grandparent. With root D:\Photos\Shoes and product folder D:\Photos\Shoes\A1,
        /// it returns "Photos". If the product folder sits directly under a drive root, that root
        /// has no parent, and the root's own name is returned.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetParentFolderName(DirectoryInfo root, DirectoryInfo folder)
        {
            string result;
            try
            {
                DirectoryInfo directoryInfo = (folder != null) ? folder.Parent : null;
                if (directoryInfo != null)
                {
                    result = directoryInfo.Name;
                    return result;
                }
            }
            catch
            {
            }
            result = root.Name;
            return result;
        }

        /// <summary>
        /// Lists the product folders under descriptionTextBox without renaming anything. For each
        /// folder it first converts mixed image types through ConvertNonJpegImages, then records
        /// names, marker data and an image count in a ProductImageBatch. Batches from this path get
        /// no entries added to their skulist, ztlist or xqlist.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnScanClick(object sender, EventArgs e)
        {
            if (this.descriptionTextBox.Text.Length == 0)
            {
                MessageBox.Show(Localization.Strings.iK());
                return;
            }
            DirectoryInfo rootFolder;
            try
            {
                // The DirectoryInfo constructor throws on a malformed path, and that case is
                // reported with ik() and the typed text.
                rootFolder = new DirectoryInfo(this.descriptionTextBox.Text);
            }
            catch
            {
                MessageBox.Show(Localization.Strings.ik() + this.descriptionTextBox.Text);
                return;
            }
            // Existence is checked separately because a well-formed path to a missing folder does
            // not throw.
            if (!rootFolder.Exists)
            {
                MessageBox.Show(Localization.Strings.iL() + this.descriptionTextBox.Text);
                return;
            }
            System.Collections.Generic.List<ProductImageBatch> batches = new System.Collections.Generic.List<ProductImageBatch>();
            int convertedTotal = 0;
            List<DirectoryInfo> productFolders = this.FindProductFolders(rootFolder);
            foreach (DirectoryInfo productFolder in productFolders)
            {
                // Conversion runs before the image count, so the count sees the folder after
                // sources were replaced. A return of -1 for an unreadable folder is ignored rather
                // than subtracted from the total.
                int converted = this.ConvertNonJpegImages(productFolder);
                if (converted > 0)
                {
                    convertedTotal += converted;
                }
                DirectoryInfo parentFolder = null;
                try
                {
                    parentFolder = productFolder.Parent;
                }
                catch
                {
                }
                ProductImageBatch batch = new ProductImageBatch();
                // SeriesName is the immediate parent's name, while plname below comes from one
                // level higher through GetParentFolderName.
                batch.SeriesName = ((parentFolder != null) ? parentFolder.Name : Localization.Strings.e());
                batch.OutputFolder = productFolder;
                // Without a marker file, SourceNo and ItemNo are both the product folder's own
                // name.
                batch.SourceNo = productFolder.Name;
                batch.ItemNo = productFolder.Name;
                batch.khname = Localization.Strings.e();
                batch.plname = this.GetParentFolderName(rootFolder, parentFolder);
                try
                {
                    // Only the first marker returned by GetFiles is used. Its name with bY()
                    // removed replaces ItemNo, and a first UTF-8 line containing iM() sets
                    // IsFlagged. A read failure is swallowed, so ItemNo and Category may already
                    // have changed when it happens.
                    System.Collections.Generic.List<FileInfo> markerFiles = productFolder.GetFiles(Localization.Strings.IK()).ToList<FileInfo>();
                    if (markerFiles.Count > 0)
                    {
                        batch.ItemNo = markerFiles[0].Name.Replace(Localization.Strings.bY(), Localization.Strings.e());
                        batch.Category = Localization.Strings.il();
                        string[] lines = System.IO.File.ReadAllLines(markerFiles[0].FullName, Encoding.UTF8);
                        if (lines.Length != 0 && lines[0].IndexOf(Localization.Strings.iM()) != -1)
                        {
                            batch.IsFlagged = true;
                        }
                    }
                }
                catch
                {
                }
                int imageCount = 0;
                try
                {
                    // The break ensures each file is counted at most once, even if several
                    // Patterns entries match it. An error while listing keeps whatever count was
                    // reached.
                    foreach (FileInfo fileInfo in productFolder.GetFiles())
                    {
                        string extension = fileInfo.Extension.ToLowerInvariant();
                        foreach (string pattern in WELNEREXImage.Patterns)
                        {
                            if (pattern.ToLowerInvariant() == Localization.Strings.z() + extension)
                            {
                                imageCount++;
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }
                batch.TotalImages = imageCount;
                // Category is still null when no marker was read, hence the ?? fallback. im()
                // marks folders with neither marker data nor a recognized image.
                if ((batch.Category ?? Localization.Strings.e()).Length == 0 && imageCount == 0)
                {
                    batch.Category = Localization.Strings.im();
                }
                batches.Add(batch);
            }
            // The list is refilled before the empty check, so rows from an earlier run are cleared
            // even when nothing is found.
            this.FillMbListView(batches);
            if (batches.Count == 0)
            {
                MessageBox.Show(Localization.Strings.iN() + this.descriptionTextBox.Text + Localization.Strings.@in());
                return;
            }
            string prefix = Localization.Strings.iO();
            int batchCount = batches.Count;
            string message = prefix + batchCount.ToString() + Localization.Strings.io();
            // The conversion count is appended only when at least one file was converted.
            if (convertedTotal > 0)
            {
                message = message + Localization.Strings.iP() + convertedTotal.ToString() + Localization.Strings.ip();
            }
            MessageBox.Show(message);
            return;
        }

        /// <summary>
        /// Derives an image number from a file name by trying three rules in order, and returns the
        /// e() value if none applies. Leading zeros are dropped: "012-front.jpg" gives "12",
        /// "shot_07_b.png" gives "7", and "5 copy.jpg" gives "5". A digit run of any length is
        /// accepted.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string ExtractNumberFromFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return Localization.Strings.e();
            }
            string name = Path.GetFileNameWithoutExtension(fileName);
            // The dash rule needs a non-empty prefix made only of ASCII digits, so "a12-3" and
            // "-5" fall through to the next rules.
            int dashIndex = name.IndexOf('-');
            if (dashIndex > 0)
            {
                string dashPart = name.Substring(0, dashIndex);
                bool dashDigits = dashPart.Length > 0;
                int index = 0;
                while (index < dashPart.Length)
                {
                    char c = dashPart[index];
                    if (c < '0' || c > '9')
                    {
                        dashDigits = false;
                        break;
                    }
                    index++;
                }
                if (dashDigits)
                {
                    return NormalizeDigits(dashPart);
                }
            }
            // The underscore rule takes the text between the first underscore and the next one, or
            // to the end of the name. "x_1a_3" fails here because of "1a", and then fails the last
            // rule too, giving e().
            int underscoreIndex = name.IndexOf('_');
            if (underscoreIndex >= 0 && underscoreIndex + 1 < name.Length)
            {
                string underscorePart = name.Substring(underscoreIndex + 1);
                int nextUnderscore = underscorePart.IndexOf('_');
                if (nextUnderscore >= 0)
                {
                    underscorePart = underscorePart.Substring(0, nextUnderscore);
                }
                bool underscoreDigits = underscorePart.Length > 0;
                int index = 0;
                while (index < underscorePart.Length)
                {
                    char c = underscorePart[index];
                    if (c < '0' || c > '9')
                    {
                        underscoreDigits = false;
                        break;
                    }
                    index++;
                }
                if (underscoreDigits)
                {
                    return NormalizeDigits(underscorePart);
                }
            }
            // The last rule reads leading digits after trimming whitespace, so " 12abc" gives
            // "12".
            name = name.Trim();
            int digitCount = 0;
            while (digitCount < name.Length && name[digitCount] >= '0' && name[digitCount] <= '9')
            {
                digitCount++;
            }
            if (digitCount > 0)
            {
                return NormalizeDigits(name.Substring(0, digitCount));
            }
            return Localization.Strings.e();
        }

        /// <summary>
        /// Strips leading zeros but keeps a single "0" for an all-zero run: "0070" gives "70" and
        /// "000" gives "0". Callers pass only non-empty digit strings, so the result is never
        /// empty.
        /// </summary>
        private static string NormalizeDigits(string digits)
        {
            string trimmed = digits.TrimStart('0');
            return trimmed.Length == 0 ? "0" : trimmed;
        }

        /// <summary>
        /// Accepts names, with the extension dropped and whitespace trimmed, that end with iQ() and
        /// have the shape: digits, the last space, '(' directly after it, then digits up to the
        /// final character. The run between '(' and the final character may be empty, because the
        /// last loop runs zero times when '(' is the second-to-last character. Any non-digit before
        /// the space rejects the name.
        /// </summary>
        private bool IsNumberedCopyName(string fileName)
        {
            string name = Path.GetFileNameWithoutExtension(fileName).Trim();
            if (!name.EndsWith(Localization.Strings.iQ()))
            {
                return false;
            }
            int spaceIndex = name.LastIndexOf(' ');
            if (spaceIndex <= 0)
            {
                return false;
            }
            int bracketIndex = name.LastIndexOf('(');
            // '(' must directly follow the last space and must not be the final character.
            if (bracketIndex != spaceIndex + 1 || name.Length - 1 <= bracketIndex)
            {
                return false;
            }
            bool allDigits = spaceIndex > 0;
            for (int i = 0; i < spaceIndex; i++)
            {
                if (name[i] < '0' || name[i] > '9')
                {
                    allDigits = false;
                    break;
                }
            }
            if (!allDigits)
            {
                return false;
            }
            // Checks each character after '(' up to, but not including, the final character.
            for (int i = bracketIndex + 1; i < name.Length - 1; i++)
            {
                if (name[i] < '0' || name[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Converts images to the cW() extension only when a folder mixes cW()/cw() files with
        /// other recognized image types. A folder holding one kind only is left untouched and gives
        /// 0. Each converted image is drawn onto a white canvas of the same size and saved by
        /// ImageProcessor.SaveImage with format DA() and the value 90. Its source is then deleted.
        /// Returns the number converted, or -1 if the folder itself could not be read.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int ConvertNonJpegImages(DirectoryInfo folder)
        {
            List<FileInfo> images;
            int result;
            try
            {
                images = new List<FileInfo>();
                FileInfo[] files = folder.GetFiles();
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo file = files[i];
                    string extension = file.Extension.ToLowerInvariant();
                    // A file is kept only if its lowercase extension equals an entry of
                    // WELNEREXImage.Extensions; the entries are compared as stored, without
                    // lowercasing them.
                    foreach (string knownExtension in WELNEREXImage.Extensions)
                    {
                        if (knownExtension == extension)
                        {
                            images.Add(file);
                            break;
                        }
                    }
                }
                // Both flags are needed, because conversion happens only for a mixed folder.
                bool hasJpeg = false;
                bool hasOther = false;
                foreach (FileInfo fileInfo in images)
                {
                    string extension = fileInfo.Extension.ToLowerInvariant();
                    if (extension == Localization.Strings.cW() || extension == Localization.Strings.cw())
                    {
                        hasJpeg = true;
                    }
                    else
                    {
                        hasOther = true;
                    }
                }
                int convertedCount = 0;
                if (hasJpeg && hasOther)
                {
                    foreach (FileInfo source in images)
                    {
                        string sourceExtension = source.Extension.ToLowerInvariant();
                        if (!(sourceExtension == Localization.Strings.cW()) && !(sourceExtension == Localization.Strings.cw()))
                        {
                            // The target keeps the source's base name in the same folder: a source
                            // named "a" with another extension becomes "a" + cW().
                            string targetPath = Path.Combine(folder.FullName, Path.GetFileNameWithoutExtension(source.Name) + Localization.Strings.cW());
                            // If that target already exists, the source is not converted, deleted
                            // or counted, so no existing file is overwritten.
                            if (System.IO.File.Exists(targetPath))
                            {
                                continue;
                            }
                            try
                            {
                                using (Image image = Image.FromFile(source.FullName))
                                {
                                    using (Bitmap bitmap = new Bitmap(image.Width, image.Height))
                                    {
                                        using (Graphics graphics = Graphics.FromImage(bitmap))
                                        {
                                            // Clearing to white first means transparent source
                                            // areas are composited over white in the saved file.
                                            graphics.Clear(Color.White);
                                            graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                                        }
                                        ImageProcessor.SaveImage(bitmap, targetPath, Localization.Strings.DA(), 90L);
                                    }
                                }
                                // The source is deleted only after the using blocks end, because
                                // Image.FromFile keeps the file open until the image is disposed.
                                // A failure at any step leaves the source in place and uncounted.
                                System.IO.File.Delete(source.FullName);
                                convertedCount++;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                result = convertedCount;
            }
            catch
            {
                // -1 comes only from a failure outside the per-file try, such as listing the
                // folder; errors for single files never reach here.
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Clears both list views and adds one imageListView row per batch, leaving fileListView2
        /// empty; the row Tag holds the batch. The columns are row number, plname + bZ() +
        /// SeriesName, SourceNo, ItemNo, TotalImages, Category and the flag text iq().
        /// CopyProductFiles later reads column 5 as its status column and writes the thumbnail
        /// result to column 6.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void FillMbListView(List<ProductImageBatch> batches)
        {
            // BeginUpdate and EndUpdate bracket the refill so the lists repaint once, not once per
            // row.
            imageListView.BeginUpdate();
            fileListView2.BeginUpdate();
            imageListView.Items.Clear();
            fileListView2.Items.Clear();
            foreach (ProductImageBatch current in batches)
            {
                // The first column is a 1-based running number taken from the row count before
                // this row is added.
                ListViewItem listViewItem = new ListViewItem
                {
                    SubItems =
                    {
                        [0] =
                        {
                            Text = ((imageListView.Items.Count + 1).ToString() ?? Localization.Strings.e())
                        }
                    }
                };
                listViewItem.SubItems.Add(current.plname + Localization.Strings.bZ() + current.SeriesName);
                listViewItem.SubItems.Add(current.SourceNo);
                listViewItem.SubItems.Add(current.ItemNo);
                listViewItem.SubItems.Add(current.TotalImages.ToString());
                listViewItem.SubItems.Add(current.Category);
                listViewItem.SubItems.Add(current.IsFlagged ? Localization.Strings.iq() : Localization.Strings.e());
                listViewItem.Tag = current;
                imageListView.Items.Add(listViewItem);
            }
            imageListView.EndUpdate();
            fileListView2.EndUpdate();
        }
        #endregion

        #region 扫描
        /// <summary>
        /// Validates the inputs, then plans a renamed export for each product folder. The plan
        /// includes a sequenced item number, required-number checks against the chosen
        /// CategoryIndex, and main, detail and SKU copies of each image. Results go to
        /// LoadProductAndFileRows; nothing is copied here. Each product folder advances
        /// outputSequence by one through BuildSequencedName.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnGenerateClick2(object sender, EventArgs e)
        {
            int startNumber;
            // A blank or non-numeric entry, or a value below 1, is refused. outputSequence is set
            // right after this check, before the other fields are validated, so a later refusal
            // still leaves the counter at the typed start number.
            if (!int.TryParse((this.outputTextBox.Text ?? Localization.Strings.e()).Trim(), out startNumber) || startNumber < 1)
            {
                MessageBox.Show(Localization.Strings.iR());
                return;
            }
            this.outputSequence = startNumber;
            if (this.descriptionTextBox.Text.Length == 0)
            {
                MessageBox.Show(Localization.Strings.iK());
                return;
            }
            // Entry 0 of each combo box is refused, and categories is indexed with SelectedIndex -
            // 1 below, so list entries 1..n map to categories 0..n-1.
            if (this.schemeComboBox.SelectedIndex == 0)
            {
                MessageBox.Show(Localization.Strings.ir());
                return;
            }
            if (this.categoryComboBox2.SelectedIndex == 0)
            {
                MessageBox.Show(Localization.Strings.iS());
                return;
            }
            if (this.codeTextBox.Text.Length == 0)
            {
                MessageBox.Show(Localization.Strings.@is());
                return;
            }
            if (this.rootPathBox.Text.Length == 0)
            {
                MessageBox.Show(Localization.Strings.iT());
                return;
            }
            if (this.SourceDirBox.Text.Length == 0)
            {
                MessageBox.Show(Localization.Strings.it());
                return;
            }
            string schemeName = this.schemeComboBox.Text;
            string categoryName = this.categoryComboBox2.Text;
            // For example, SelectedIndex 3 selects categories[2].
            CategoryIndex category = this.categories[this.categoryComboBox2.SelectedIndex - 1];
            string suffix = this.fileNameTextBox.Text;
            string productCode = WELNEREXSemantic.ResolveProductCode(categoryName);
            // runSequence keeps the number this run starts from, before BuildSequencedName
            // advances outputSequence.
            this.runSequence = this.outputSequence;
            // The root is not checked for existence here. If it cannot be listed,
            // CollectProductFolders returns nothing and the iZ() message follows.
            DirectoryInfo rootFolder = new DirectoryInfo(this.descriptionTextBox.Text);
            System.Collections.Generic.List<ProductImageBatch> batches = new System.Collections.Generic.List<ProductImageBatch>();
            List<DirectoryInfo> productFolders = this.FindProductFolders(rootFolder);
            foreach (DirectoryInfo productFolder in productFolders)
            {
                DirectoryInfo parentFolder = null;
                try
                {
                    parentFolder = productFolder.Parent;
                }
                catch
                {
                }
                ProductImageBatch batch = new ProductImageBatch();
                batch.SeriesName = ((parentFolder != null) ? parentFolder.Name : Localization.Strings.e());
                batch.OutputFolder = productFolder;
                batch.ProductCode = productCode;
                batch.SourceNo = productFolder.Name;
                // A number is consumed here for each product folder, including those whose ItemNo
                // the marker below replaces and those that later fail the required-number check.
                batch.ItemNo = this.BuildSequencedName(productCode, suffix);
                // ReferenceCode is derived from the sequenced ItemNo before any marker
                // replacement, so it keeps that value even when ItemNo changes.
                batch.ReferenceCode = WELNEREXSemantic.PatternNumberOf(batch.ItemNo, batch.ProductCode);
                batch.khname = schemeName;
                batch.plname = this.GetParentFolderName(rootFolder, parentFolder);
                // A marker file replaces ItemNo and sets Category to il(). CopyProductFiles copies
                // only rows whose column 5, which shows Category, has empty text.
                System.Collections.Generic.List<FileInfo> markerFiles = productFolder.GetFiles(Localization.Strings.IK()).ToList<FileInfo>();
                if (markerFiles.Count > 0)
                {
                    batch.ItemNo = markerFiles[0].Name.Replace(Localization.Strings.bY(), Localization.Strings.e());
                    batch.Category = Localization.Strings.il();
                    string[] lines = System.IO.File.ReadAllLines(markerFiles[0].FullName, Encoding.UTF8);
                    if (lines.Length != 0 && lines[0].IndexOf(Localization.Strings.iM()) != -1)
                    {
                        batch.IsFlagged = true;
                    }
                }
                System.Collections.Generic.List<FileInfo> images = new System.Collections.Generic.List<FileInfo>();
                foreach (FileInfo fileInfo in productFolder.GetFiles())
                {
                    string extension = fileInfo.Extension.ToLowerInvariant();
                    foreach (string knownExtension in WELNEREXImage.Extensions)
                    {
                        if (knownExtension == extension)
                        {
                            images.Add(fileInfo);
                            break;
                        }
                    }
                }
                // Sorting with CompareByNumericName fixes the order used for positions, main and
                // detail selection, and numbered-copy names.
                images.Sort(new System.Comparison<FileInfo>(this.CompareByNumericName));
                string[] numbers = new string[images.Count];
                for (int i = 0; i < images.Count; i++)
                {
                    // numbers is parallel to images. A numbered-copy name gets its 1-based
                    // position in the sorted list, so the third image gets "3". Any other name
                    // gets ExtractNumberFromFileName's result.
                    numbers[i] = (this.IsNumberedCopyName(images[i].Name) ? System.Convert.ToString(i + 1) : this.ExtractNumberFromFileName(images[i].Name));
                }
                System.Collections.Generic.List<string> missingNumbers = new System.Collections.Generic.List<string>();
                // Entries of flzdlist whose value list contains iU() are required numbers. Each
                // key is compared with the extracted numbers by exact string equality.
                foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>> current in category.flzdlist)
                {
                    if (current.Value.IndexOf(Localization.Strings.iU()) >= 0)
                    {
                        bool found = false;
                        for (int j = 0; j < images.Count; j++)
                        {
                            if (numbers[j] == current.Key)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            missingNumbers.Add(current.Key);
                        }
                    }
                }
                // A folder missing any required number gets the missing list, joined by FS(), in
                // Category and is added with no images planned, so CopyProductFiles skips it.
                if (missingNumbers.Count > 0)
                {
                    batch.Category = Localization.Strings.iu() + string.Join(Localization.Strings.FS(), missingNumbers.ToArray()) + Localization.Strings.iV();
                    batches.Add(batch);
                }
                else
                {
                    // Main images are the first six in sorted order. Details are every image from
                    // index 3 onward once there are more than three. With 10 images, indexes 0–5
                    // are main and 3–9 are details, so 3–5 appear in both. With three or fewer
                    // images there are no details.
                    int mainLimit = 6;
                    int detailCount = images.Count - 3;
                    if (detailCount < 0)
                    {
                        detailCount = 0;
                    }
                    int detailStart = images.Count - detailCount;
                    for (int k = 0; k < images.Count; k++)
                    {
                        FileInfo image = images[k];
                        string number = numbers[k];
                        string extension = image.Extension.ToLowerInvariant();
                        if (k < mainLimit)
                        {
                            // The name index is ztlist.Count before adding, so main names are
                            // numbered from 0; detail names below work the same way.
                            ImageInfo item = new ImageInfo(image, number)
                            {
                                xname = Localization.Strings.iv() + batch.ztlist.Count.ToString() + Localization.Strings.iW() + extension
                            };
                            batch.ztlist.Add(item);
                        }
                        if (detailCount > 0 && k >= detailStart)
                        {
                            ImageInfo item2 = new ImageInfo(image, number)
                            {
                                xname = Localization.Strings.iw() + batch.xqlist.Count.ToString() + Localization.Strings.iX() + extension
                            };
                            batch.xqlist.Add(item2);
                        }
                        // skuzdlist maps an image number to SKU names. Each name adds one copy
                        // named from ix(), ReferenceCode, aU() and the SKU name, so one image can
                        // feed several SKU files as well as main and detail files.
                        if (category.skuzdlist.TryGetValue(number, out System.Collections.Generic.List<string> skuNames))
                        {
                            foreach (string skuName in skuNames)
                            {
                                ImageInfo item3 = new ImageInfo(image, number)
                                {
                                    xname = Localization.Strings.ix() + batch.ReferenceCode + Localization.Strings.aU() + skuName + extension
                                };
                                batch.skulist.Add(item3);
                            }
                        }
                    }
                    // CountImages runs only after all three lists are filled.
                    batch.CountImages();
                    // ztlist is empty only when the folder had no image with a listed extension,
                    // because index 0 always lands in it. Otherwise a batch without SKU copies
                    // gets iy().
                    if (batch.ztlist.Count == 0)
                    {
                        batch.Category = Localization.Strings.iY();
                    }
                    else if (batch.skulist.Count == 0)
                    {
                        batch.Category = Localization.Strings.iy();
                    }
                    batches.Add(batch);
                }
            }
            this.LoadProductAndFileRows(batches);
            if (batches.Count == 0)
            {
                MessageBox.Show(Localization.Strings.iZ() + this.descriptionTextBox.Text + Localization.Strings.iz(), Localization.Strings.JA());
            }
        }

        /// <summary>
        /// Shows each batch in imageListView with the same columns as FillMbListView, and lists its
        /// planned copies in fileListView2 in the order SKU, main, detail. Each file row holds a
        /// running number, khname/plname/SeriesName joined by CT(), ItemNo, XCode + cO() + yname,
        /// the target name xname, and two empty columns. CopyProductFiles fills the first of those
        /// two with a copy result.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LoadProductAndFileRows(List<ProductImageBatch> batches)
        {
            imageListView.BeginUpdate();
            fileListView2.BeginUpdate();
            imageListView.Items.Clear();
            fileListView2.Items.Clear();
            foreach (ProductImageBatch current in batches)
            {
                ListViewItem listViewItem = new ListViewItem
                {
                    SubItems =
                    {
                        [0] =
                        {
                            Text = ((imageListView.Items.Count + 1).ToString() ?? Localization.Strings.e())
                        }
                    }
                };
                listViewItem.SubItems.Add(current.plname + Localization.Strings.bZ() + current.SeriesName);
                listViewItem.SubItems.Add(current.SourceNo);
                listViewItem.SubItems.Add(current.ItemNo);
                listViewItem.SubItems.Add(current.TotalImages.ToString());
                listViewItem.SubItems.Add(current.Category);
                if (current.IsFlagged)
                {
                    listViewItem.SubItems.Add(Localization.Strings.iq());
                }
                else
                {
                    listViewItem.SubItems.Add(Localization.Strings.e());
                }
                listViewItem.Tag = current;
                imageListView.Items.Add(listViewItem);
                foreach (ImageInfo skuImage in current.skulist)
                {
                    ListViewItem skuItem = new ListViewItem
                    {
                        SubItems =
                        {
                            [0] =
                            {
                                Text = ((fileListView2.Items.Count + 1).ToString() ?? Localization.Strings.e())
                            }
                        }
                    };
                    skuItem.SubItems.Add(current.khname + Localization.Strings.CT() + current.plname + Localization.Strings.CT() + current.SeriesName);
                    skuItem.SubItems.Add(current.ItemNo);
                    skuItem.SubItems.Add(skuImage.XCode + Localization.Strings.cO() + skuImage.yname);
                    skuItem.SubItems.Add(skuImage.xname);
                    skuItem.SubItems.Add(Localization.Strings.e());
                    skuItem.SubItems.Add(Localization.Strings.e());
                    // Items.Count before Add equals the new row's index, which CopyProductFiles
                    // uses to find this row again.
                    skuImage.index = fileListView2.Items.Count;
                    skuItem.Tag = skuImage;
                    fileListView2.Items.Add(skuItem);
                }
                foreach (ImageInfo mainImage in current.ztlist)
                {
                    ListViewItem mainItem = new ListViewItem
                    {
                        SubItems =
                        {
                            [0] =
                            {
                                Text = ((fileListView2.Items.Count + 1).ToString() ?? Localization.Strings.e())
                            }
                        }
                    };
                    mainItem.SubItems.Add(current.khname + Localization.Strings.CT() + current.plname + Localization.Strings.CT() + current.SeriesName);
                    mainItem.SubItems.Add(current.ItemNo);
                    mainItem.SubItems.Add(mainImage.XCode + Localization.Strings.cO() + mainImage.yname);
                    mainItem.SubItems.Add(mainImage.xname);
                    mainItem.SubItems.Add(Localization.Strings.e());
                    mainItem.SubItems.Add(Localization.Strings.e());
                    mainImage.index = fileListView2.Items.Count;
                    mainItem.Tag = mainImage;
                    fileListView2.Items.Add(mainItem);
                }
                foreach (ImageInfo detailImage in current.xqlist)
                {
                    ListViewItem detailItem = new ListViewItem
                    {
                        SubItems =
                        {
                            [0] =
                            {
                                Text = ((fileListView2.Items.Count + 1).ToString() ?? Localization.Strings.e())
                            }
                        }
                    };
                    detailItem.SubItems.Add(current.khname + Localization.Strings.CT() + current.plname + Localization.Strings.CT() + current.SeriesName);
                    detailItem.SubItems.Add(current.ItemNo);
                    detailItem.SubItems.Add(detailImage.XCode + Localization.Strings.cO() + detailImage.yname);
                    detailItem.SubItems.Add(detailImage.xname);
                    detailItem.SubItems.Add(Localization.Strings.e());
                    detailItem.SubItems.Add(Localization.Strings.e());
                    detailImage.index = fileListView2.Items.Count;
                    detailItem.Tag = detailImage;
                    fileListView2.Items.Add(detailItem);
                }
            }
            imageListView.EndUpdate();
            fileListView2.EndUpdate();
        }

        /// <summary>
        /// Puts the folder picked in the dialog into descriptionTextBox, the root used by scanning
        /// and generation; cancelling leaves the text unchanged.
        /// </summary>
        private void OnBrowseFolderClick(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.Description = Localization.Strings.Io();
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    string selectedPath = folderBrowserDialog.SelectedPath;
                    this.descriptionTextBox.Text = selectedPath;
                }
            }
        }

        /// <summary>
        /// Starts the copy on a thread-pool thread and, without waiting for it, stores
        /// outputSequence in outputTextBox and in config2 under gM(). BuildSequencedName has
        /// already moved the counter past the last name used, so the saved value is the next free
        /// number. Starting at 7 with three folders uses 7, 8 and 9 and saves 10.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnSaveSequenceClick(object sender, System.EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.CopyProductFiles), Localization.Strings.e());
            this.outputTextBox.Text = this.outputSequence.ToString();
            this.config2.set(Localization.Strings.gM(), this.outputSequence.ToString());
            this.config2.save();
        }
        #endregion

        #region 图片拷贝
        /// <summary>
        /// Runs on a worker thread queued by OnSaveSequenceClick. For each imageListView row with
        /// planned images and empty column 5, it copies the SKU, main and detail files into a dated
        /// folder under the export root. Per-file results appear in fileListView2 and totals in the
        /// row. When the target folder then holds TotalImages files, it makes a thumbnail for
        /// unflagged batches. It also writes a marker named ItemNo + bY() into the product folder,
        /// which the scan and generate paths read when it matches IK().
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CopyProductFiles(object state)
        {
            string thumbnailRoot = this.backgroundPathBox.Text;
            string exportRoot = this.exportRootTextBox.Text;
            foreach (ListViewItem current in imageListView.Items)
            {
                ProductImageBatch batch = current.Tag as ProductImageBatch;
                // A batch with nothing planned, such as one that failed the required-number check,
                // is marked Ja() and skipped.
                if (batch != null && batch.skulist.Count == 0 && batch.ztlist.Count == 0 && batch.xqlist.Count == 0)
                {
                    current.SubItems[5].Text = Localization.Strings.Ja();
                    continue;
                }
                // Column 5 starts as the Category text, and only rows where it is empty are
                // copied. The totals written during the copy make it non-empty, so a finished row
                // is not copied again by a later run.
                if (current.SubItems[5].Text.Length == 0)
                {
                    current.SubItems[5].Text = Localization.Strings.au();
                    int copiedCount = 0;
                    int failedCount = 0;
                    // The path is export root, the current date formatted with aC(), khname,
                    // plname, SeriesName and ItemNo, joined by FW(); the date is taken anew for
                    // each row.
                    string targetFolder = exportRoot + Localization.Strings.FW() + DateTime.Now.ToString(Localization.Strings.aC()) + Localization.Strings.FW() + batch.khname + Localization.Strings.FW() + batch.plname + Localization.Strings.FW() + batch.SeriesName + Localization.Strings.FW() + batch.ItemNo;
                    if (!Directory.Exists(targetFolder))
                    {
                        Directory.CreateDirectory(targetFolder);
                    }
                    // Rows are found through the index stored by LoadProductAndFileRows, so the
                    // lookup depends on fileListView2 still holding the rows from that fill.
                    foreach (ImageInfo skuImage in batch.skulist)
                    {
                        ListViewItem listViewItem = this.fileListView2.Items[skuImage.index];
                        listViewItem.EnsureVisible();
                        string destFileName = targetFolder + Localization.Strings.FW() + skuImage.xname;
                        try
                        {
                            // An existing file with the same name is overwritten. A failure turns
                            // that row red with bk() and is counted, but the remaining files are
                            // still copied.
                            System.IO.File.Copy(skuImage.File.FullName, destFileName, true);
                            listViewItem.SubItems[5].Text = Localization.Strings.bj();
                            copiedCount++;
                        }
                        catch (Exception)
                        {
                            failedCount++;
                            listViewItem.ForeColor = Color.Red;
                            listViewItem.SubItems[5].Text = Localization.Strings.bk();
                        }
                    }
                    // Totals are refreshed after each group, so the row shows progress through
                    // SKU, main and detail copies.
                    current.SubItems[5].Text = Localization.Strings.aH() + copiedCount.ToString() + Localization.Strings.CT() + failedCount.ToString() + Localization.Strings.CT() + batch.TotalImages.ToString() + Localization.Strings.hW();
                    foreach (ImageInfo mainImage in batch.ztlist)
                    {
                        ListViewItem listViewItem2 = this.fileListView2.Items[mainImage.index];
                        listViewItem2.EnsureVisible();
                        string destFileName2 = targetFolder + Localization.Strings.FW() + mainImage.xname;
                        try
                        {
                            System.IO.File.Copy(mainImage.File.FullName, destFileName2, true);
                            listViewItem2.SubItems[5].Text = Localization.Strings.bj();
                            copiedCount++;
                        }
                        catch (Exception)
                        {
                            failedCount++;
                            listViewItem2.ForeColor = Color.Red;
                            listViewItem2.SubItems[5].Text = Localization.Strings.bk();
                        }
                    }
                    current.SubItems[5].Text = Localization.Strings.aH() + copiedCount.ToString() + Localization.Strings.CT() + failedCount.ToString() + Localization.Strings.CT() + batch.TotalImages.ToString() + Localization.Strings.hW();
                    foreach (ImageInfo detailImage in batch.xqlist)
                    {
                        ListViewItem listViewItem3 = this.fileListView2.Items[detailImage.index];
                        listViewItem3.EnsureVisible();
                        string destFileName3 = targetFolder + Localization.Strings.FW() + detailImage.xname;
                        try
                        {
                            System.IO.File.Copy(detailImage.File.FullName, destFileName3, true);
                            listViewItem3.SubItems[5].Text = Localization.Strings.bj();
                            copiedCount++;
                        }
                        catch (Exception)
                        {
                            failedCount++;
                            listViewItem3.ForeColor = Color.Red;
                            listViewItem3.SubItems[5].Text = Localization.Strings.bk();
                        }
                    }
                    DirectoryInfo directoryInfo = new DirectoryInfo(targetFolder);
                    current.SubItems[5].Text = Localization.Strings.aH() + copiedCount.ToString() + Localization.Strings.CT() + failedCount.ToString() + Localization.Strings.CT() + batch.TotalImages.ToString() + Localization.Strings.hW();
                    // The check counts every file in the target folder, including any left there
                    // earlier the same day, against the batch's TotalImages.
                    if (batch.TotalImages == directoryInfo.GetFiles().Length)
                    {
                        // Flagged batches skip the thumbnail; a successful thumbnail sets
                        // IsFlagged on the batch.
                        if (!batch.IsFlagged)
                        {
                            // The thumbnail source is the first main image; with none, JB() is
                            // shown in column 6.
                            FileInfo firstMainImage = batch.ztlist.Count > 0 ? batch.ztlist[0].File : null;
                            if (firstMainImage == null)
                            {
                                current.SubItems[6].Text = Localization.Strings.JB();
                            }
                            else
                            {
                                string sourcePath = firstMainImage.FullName;
                                string thumbnailFolder = thumbnailRoot + Localization.Strings.FW() + batch.khname;
                                if (!Directory.Exists(thumbnailFolder))
                                {
                                    Directory.CreateDirectory(thumbnailFolder);
                                }
                                // The thumbnail goes into a khname folder under the background
                                // root and is named ReferenceCode plus the source file's
                                // extension.
                                string thumbnailPath = thumbnailFolder + Localization.Strings.FW() + batch.ReferenceCode + firstMainImage.Extension;
                                current.SubItems[6].Text = Localization.Strings.Jb();
                                try
                                {
                                    Image scaled = ImageProcessor.ScaleToWidth(Image.FromFile(sourcePath));
                                    // The format is picked by substring tests on the extension
                                    // after removing Bl() and lowercasing. Bx() selects JC(), BX()
                                    // or Jc() selects DA(), and any other extension passes e().
                                    string extension = firstMainImage.Extension.Replace(Localization.Strings.Bl(), Localization.Strings.e()).ToLower();
                                    string format = Localization.Strings.e();
                                    if (extension.IndexOf(Localization.Strings.Bx()) != -1)
                                    {
                                        format = Localization.Strings.JC();
                                    }
                                    else if (extension.IndexOf(Localization.Strings.BX()) != -1 || extension.IndexOf(Localization.Strings.Jc()) != -1)
                                    {
                                        format = Localization.Strings.DA();
                                    }
                                    ImageProcessor.SaveImage(scaled, thumbnailPath, format, 90L);
                                    GC.Collect();
                                    current.SubItems[6].Text = Localization.Strings.bj();
                                    batch.IsFlagged = true;
                                }
                                catch
                                {
                                    // A failed thumbnail is reported as JD() and leaves IsFlagged
                                    // unchanged.
                                    current.SubItems[6].Text = Localization.Strings.JD();
                                }
                            }
                        }
                        // The marker is written whenever the file count matched, whether or not
                        // the thumbnail step succeeded. Its content is iM(), the text the scan and
                        // generate paths look for in a marker's first line.
                        string markerPath = batch.OutputFolder.FullName + Localization.Strings.FW() + batch.ItemNo + Localization.Strings.bY();
                        this.httpHelper.SaveWB(markerPath, Localization.Strings.iM(), false);
                        current.SubItems[5].Text = Localization.Strings.aH() + copiedCount.ToString() + Localization.Strings.CT() + failedCount.ToString() + Localization.Strings.CT() + batch.TotalImages.ToString() + Localization.Strings.Jd();
                    }
                    else
                    {
                        // A count mismatch writes no thumbnail and no marker, and the row reports
                        // JE() instead.
                        current.SubItems[5].Text = Localization.Strings.aH() + copiedCount.ToString() + Localization.Strings.CT() + failedCount.ToString() + Localization.Strings.CT() + batch.TotalImages.ToString() + Localization.Strings.JE();
                    }
                }
            }
            return;
        }
        #endregion
    }
}
