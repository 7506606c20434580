using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace Annotations {
    /// <summary>
    /// Static helper that themes the controls on the pages of a TabControl and lays out five kinds
    /// of page, chosen by matching each page's Text. All of its state lives in static fields and is
    /// shared by every TabControl it is given. The layout routines store their controls in small
    /// state objects and attach those objects' handlers to Resize or SizeChanged, so layout is
    /// computed again whenever the page, panel or list changes size.
    /// </summary>
    internal static class TabLayoutHelper {
        /// <summary>
        /// Pages whose page-specific layout has already run, keyed by page instance. The
        /// HashSet.Add check in ApplyTabPageLayout uses this set to run that layout once per page,
        /// and ResetTabPage removes a page so the layout can run again.
        /// </summary>
        private static readonly HashSet<Control> StyledPages = new HashSet<Control>();
        /// <summary>
        /// Scale factor read by every Scale call, including the ones inside resize handlers that
        /// run later. Only ApplyDpiScaling changes it, so it stays 1 until that method runs, and
        /// the last TabControl measured sets it for all pages.
        /// </summary>
        private static float DpiScale = 1f;

        /// <summary>
        /// Converts a 96-DPI pixel count to the current scale. Math.Round rounds halves to even, so
        /// at a factor of 1.5 Scale(16) gives 24, and at 1.25 Scale(10) gives 12.5, which rounds to
        /// 12.
        /// </summary>
        private static int Scale(int value) {
            var scaled = (int)Math.Round(value * DpiScale);
            return scaled;
        }

        /// <summary>
        /// Reads the horizontal DPI from a Graphics object created for the control and divides it
        /// by 96. For example, 120 DPI gives 1.25 and 144 DPI gives 1.5. A DPI of 60 or less, 300
        /// or more, or any exception while creating the Graphics, gives 1.
        /// </summary>
        private static float GetDpiScale(Control control) {
            try {
                // The using block disposes the Graphics as soon as the DPI has been read.
                using (var graphics = control.CreateGraphics()) {
                    var dpi = graphics.DpiX;
                    if (dpi > 60f && dpi < 300f) return dpi / 96f;
                }
            } catch { }
            return 1f;
        }

        /// <summary>
        /// Measures the scale on the TabControl first, then applies styling and layout to each
        /// page, so every Scale call made during that pass uses the new factor. A page already in
        /// StyledPages only has its controls restyled here; its page-specific layout runs again
        /// only after ResetTabPage.
        /// </summary>
        public static void ApplyDpiScaling(TabControl tabs) {
            if (tabs == null) return;
            DpiScale = GetDpiScale(tabs);
            try {
                // ApplyTabPageLayout catches its own exceptions, so a failure on one page does not
                // stop the loop. The outer catch only covers failures while enumerating TabPages.
                foreach (TabPage page in tabs.TabPages) ApplyTabPageLayout(page);
            } catch { }
        }

        /// <summary>
        /// Restyles the controls on every page. It does not change DpiScale and does not run any
        /// page-specific layout.
        /// </summary>
        public static void StyleTabPages(TabControl tabs) {
            if (tabs == null) return;
            try {
                foreach (TabPage page in tabs.TabPages) StyleTabPageButtons(page);
            } catch { }
        }

        /// <summary>
        /// Button and control styling runs on every call. The page-specific layout and its event
        /// wiring run only the first time a given page instance is seen.
        /// </summary>
        public static void ApplyTabPageLayout(TabPage page) {
            try {
                if (page == null) return;
                StyleTabPageButtons(page);
                // HashSet.Add returns false when the page is already present, which skips the
                // one-time layout.
                if (StyledPages.Add(page)) ApplyPageSpecificLayout(page);
            } catch { }
        }

        /// <summary>
        /// Removes the page from StyledPages so the next ApplyTabPageLayout runs the page-specific
        /// layout again. A ListView keeps only the SizeChanged handler bound first, because
        /// SizedListViews already holds it. The other layout routines attach their resize handlers
        /// again on each run.
        /// </summary>
        public static void ResetTabPage(TabPage page) {
            try { if (page != null) StyledPages.Remove(page); } catch { }
            ApplyTabPageLayout(page);
        }

        /// <summary>
        /// Applies column weights to every page first, then picks one layout by exact ordinal
        /// comparison of page.Text. A page that matches none of the strings gets only column
        /// weights. On the Kl page the three steps run in order: text boxes are pushed right of
        /// their labels, then the panel is built, then the label column is right-aligned.
        /// AlignLabelColumn runs last, so its positions for the panel label and field are the ones
        /// that remain.
        /// </summary>
        private static void ApplyPageSpecificLayout(TabPage page) {
            try {
                ApplyColumnWeights(page);
                if (string.Equals(page.Text, Localization.Strings.Jo(), StringComparison.Ordinal)) LayoutMainPage(page);
                else if (string.Equals(page.Text, Localization.Strings.Kl(), StringComparison.Ordinal)) { AlignTextBoxesToLabels(page); LayoutTemplatePanel(page); AlignLabelColumn(page); }
                else if (string.Equals(page.Text, Localization.Strings.jJ(), StringComparison.Ordinal)) LayoutTopBar(page);
                else if (string.Equals(page.Text, Localization.Strings.ku(), StringComparison.Ordinal)) LayoutSplitPage(page);
                else if (string.Equals(page.Text, Localization.Strings.Ke(), StringComparison.Ordinal)) LayoutGridPage(page);
            } catch { }
        }

        /// <summary>
        /// Chooses, by page title, which named ListViews get column weights and which weight arrays
        /// they get. The weights are unscaled base widths in pixels. A name that is not found, or
        /// that finds a control that is not a ListView, is ignored by BindColumnWeights.
        /// </summary>
        private static void ApplyColumnWeights(TabPage page) {
            try {
                if (page == null) return;
                // A null Text is replaced before the comparisons, so a page with no text simply
                // matches nothing.
                var title = page.Text ?? Localization.Strings.e();
                if (title == Localization.Strings.Jo()) {
                    // These five weights total 470, so the columns grow past their base widths
                    // only when the list's client width is above 474.
                    BindColumnWeights(FindControl(page, Localization.Strings.JT()), new[] { 45, 190, 65, 85, 85 });
                    // These six weights total 540.
                    BindColumnWeights(FindControl(page, Localization.Strings.Jk()), new[] { 45, 95, 75, 55, 150, 120 });
                } else if (title == Localization.Strings.jJ()) {
                    // These weights total 1090.
                    BindColumnWeights(FindControl(page, Localization.Strings.jW()), new[] { 60, 110, 130, 190, 90, 220, 90, 200 });
                    // These weights total 1070. The first six weights are the same as in the list
                    // above; only the last two differ.
                    BindColumnWeights(FindControl(page, Localization.Strings.jz()), new[] { 60, 110, 130, 190, 90, 220, 130, 140 });
                    // These weights total 820.
                    BindColumnWeights(FindControl(page, Localization.Strings.KC()), new[] { 60, 130, 200, 200, 110, 120 });
                } else if (title == Localization.Strings.Ke()) {
                    // These eleven weights total 1140.
                    BindColumnWeights(FindControl(page, Localization.Strings.KH()), new[] { 60, 120, 110, 70, 80, 120, 150, 110, 120, 110, 90 });
                } else if (title == Localization.Strings.ku()) {
                    // These weights total 660.
                    BindColumnWeights(FindControl(page, Localization.Strings.Lm()), new[] { 50, 120, 110, 140, 80, 80, 80 });
                    // These weights total 1050.
                    BindColumnWeights(FindControl(page, Localization.Strings.Lp()), new[] { 50, 220, 140, 260, 260, 120 });
                }
            } catch { }
        }

        /// <summary>
        /// Holds one ListView and its weight array. Its SizeChanged handler gives each column its
        /// base weight plus a share of any spare width proportional to that weight.
        /// </summary>
        private sealed class ListViewColumnState {
            public ListView TargetListView;
            public int[] ColumnWeights;
            /// <summary>
            /// Worked example with weights {45,190,65,85,85} and a client width of 674. Available
            /// is 670, the total is 470, and extra is 200. The columns get 64, 270, 92, 121 and
            /// 121, which sum to 668. The last column then gains the remaining 2, ending at 123.
            /// </summary>
            internal void OnSizeChanged(object sender, EventArgs e) {
                try {
                    if (TargetListView.Columns.Count == 0) return;
                    // Only the first min(columns, weights) columns are sized. Extra columns keep
                    // their width, and extra weights are ignored.
                    var count = Math.Min(TargetListView.Columns.Count, ColumnWeights.Length);
                    // Four pixels of the client width are left unassigned.
                    var available = TargetListView.ClientSize.Width - 4;
                    var totalWeight = 0;
                    for (var i = 0; i < count; i++) totalWeight += ColumnWeights[i];
                    // Returns without changes while the list has no positive width, for example
                    // before it has been laid out.
                    if (available <= 0 || totalWeight <= 0) return;
                    var extra = available - totalWeight;
                    // When the list is narrower than the weight total, every column gets exactly
                    // its base weight, so the columns together are wider than the visible area.
                    if (extra < 0) extra = 0;
                    var used = 0;
                    for (var i = 0; i < count; i++) {
                        // The multiplication is done in long so that extra × weight cannot
                        // overflow int. The division truncates, and the pixels lost to truncation
                        // are added to the last column below.
                        var width = ColumnWeights[i] + (int)((long)extra * ColumnWeights[i] / totalWeight);
                        TargetListView.Columns[i].Width = width;
                        used += width;
                    }
                    // Adds the truncation remainder to the last sized column, so the sized columns
                    // fill the available width exactly whenever extra is positive.
                    if (count > 0) TargetListView.Columns[count - 1].Width += Math.Max(0, available - used);
                } catch { }
            }
        }

        /// <summary>
        /// ListViews that already have a SizeChanged handler attached. This keeps each ListView to
        /// one handler, and that handler keeps the weights passed the first time the ListView was
        /// bound.
        /// </summary>
        private static readonly HashSet<ListView> SizedListViews = new HashSet<ListView>();

        /// <summary>
        /// Creates a fresh state object on every call, but subscribes it only when the ListView is
        /// new to SizedListViews. Later calls with the same ListView only apply their weights once,
        /// immediately.
        /// </summary>
        private static void BindColumnWeights(Control control, int[] weights) {
            var state = new ListViewColumnState();
            state.ColumnWeights = weights;
            state.TargetListView = control as ListView;
            if (state.TargetListView == null || state.ColumnWeights == null || state.ColumnWeights.Length == 0) return;
            EventHandler handler = state.OnSizeChanged;
            if (SizedListViews.Add(state.TargetListView)) state.TargetListView.SizeChanged += handler;
            // Runs the handler right away with a null sender, so the columns are sized now and not
            // only after the next size change.
            handler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Styles every descendant of the page, then forces the primary look onto one named button
        /// on two of the pages. Each button is found anywhere in the page's control tree.
        /// </summary>
        public static void StyleTabPageButtons(TabPage page) {
            if (page == null) return;
            try {
                StyleChildren(page);
                if (string.Equals(page.Text, Localization.Strings.Jo(), StringComparison.Ordinal)) {
                    var startButton = FindControl(page, Localization.Strings.JN()) as Button;
                    if (startButton != null) StylePrimaryButton(startButton);
                } else if (string.Equals(page.Text, Localization.Strings.jJ(), StringComparison.Ordinal)) {
                    var actionButton = FindControl(page, Localization.Strings.jN()) as Button;
                    if (actionButton != null) StylePrimaryButton(actionButton);
                }
            } catch { }
        }

        /// <summary>
        /// Recursion happens through StyleControl, which calls back here for any control that has
        /// children, so the whole subtree is covered.
        /// </summary>
        private static void StyleChildren(Control parent) {
            foreach (Control child in parent.Controls) StyleControl(child);
        }

        /// <summary>
        /// Styles a control by its runtime type, in the order of the checks, so only the first
        /// matching branch applies. Buttons are split into primary and flat according to their
        /// current colours.
        /// </summary>
        private static void StyleControl(Control control) {
            try {
                var button = control as Button;
                // IsPrimaryButton reads the colours the button has now. A button already given the
                // primary style on an earlier pass stays primary only if those colours still pass
                // that test.
                if (button != null) { if (IsPrimaryButton(button)) StylePrimaryButton(button); else FlattenButton(button); }
                else if (control is TextBox) { control.Font = Theme.BodyFont; ((TextBox)control).BorderStyle = BorderStyle.FixedSingle; }
                else if (control is DateTimePicker) { control.Font = Theme.BodyFont; }
                else if (control is NumericUpDown) { control.Font = Theme.BodyFont; ((NumericUpDown)control).BorderStyle = BorderStyle.FixedSingle; }
                else if (control is ComboBox) control.Font = Theme.BodyFont;
                else if (control is ListView) { control.Font = Theme.BodyFont; control.BackColor = Theme.Surface; ((ListView)control).BorderStyle = BorderStyle.FixedSingle; }
                else if (control is DataGridView) {
                    var grid = (DataGridView)control;
                    grid.BackgroundColor = Theme.Surface;
                    grid.BorderStyle = BorderStyle.FixedSingle;
                    grid.GridColor = Theme.Border;
                    grid.Font = Theme.BodyFont;
                    // The header and cell colours are set in their own try, so the grid's
                    // background, border, grid colour and font are already applied if any of them
                    // fails.
                    try {
                        grid.EnableHeadersVisualStyles = false;
                        grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Surface;
                        grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.TextSecondary;
                        grid.DefaultCellStyle.BackColor = Theme.Surface;
                        grid.DefaultCellStyle.ForeColor = Theme.TextPrimary;
                        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(227, 236, 251);
                        grid.DefaultCellStyle.SelectionForeColor = Theme.TextPrimary;
                    } catch { }
                }
                else if (control is ListBox || control is CheckedListBox || control is TreeView) {
                    control.Font = Theme.BodyFont;
                    control.BackColor = Theme.Surface;
                    if (control is ListBox) ((ListBox)control).BorderStyle = BorderStyle.FixedSingle;
                    else if (control is CheckedListBox) ((CheckedListBox)control).BorderStyle = BorderStyle.FixedSingle;
                    else if (control is TreeView) ((TreeView)control).BorderStyle = BorderStyle.FixedSingle;
                }
                else if (control is Label) {
                    control.Font = Theme.BodyFont;
                    // Only labels still using the system default text colour are recoloured; a
                    // label given its own colour keeps it. Comparing ToArgb values compares the
                    // colour channels only, whereas Color equality also compares whether a Color
                    // is a named or system colour.
                    if (control.ForeColor.ToArgb() == SystemColors.ControlText.ToArgb()) control.ForeColor = Theme.TextPrimary;
                }
                else if (control is StatusStrip) {
                    var strip = (StatusStrip)control;
                    strip.BackColor = Theme.Surface;
                    // Each item has its own try, so one item that refuses a ForeColor does not
                    // stop the rest.
                    foreach (ToolStripItem item in strip.Items) {
                        try { item.ForeColor = Theme.TextSecondary; } catch { }
                    }
                }
                else if (control is GroupBox) { control.Font = Theme.BodyFont; control.ForeColor = Theme.TextPrimary; }
            } catch { }
            // The recursion sits outside the try, so the children are still styled when styling
            // the parent throws.
            if (control.Controls.Count > 0) StyleChildren(control);
        }

        /// <summary>
        /// Gives a button the secondary flat look. UseVisualStyleBackColor is turned off so that
        /// the BackColor set here is drawn, not the visual-style background.
        /// </summary>
        public static void FlattenButton(Button button) {
            try {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Theme.Border;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 244, 251);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(227, 236, 251);
                button.BackColor = Theme.Surface;
                button.ForeColor = Theme.TextPrimary;
                button.Font = Theme.BodyFont;
                button.Cursor = Cursors.Hand;
                button.UseVisualStyleBackColor = false;
            } catch { }
        }

        /// <summary>
        /// Right-aligns, on a shared right edge, the direct-child labels whose text ends with the
        /// value of Strings.de(). It then moves the wider text boxes to start just after that edge
        /// while keeping their right edges. Example at scale 1: label right edges 90 and 120 give
        /// labelRight 120, so a 70-wide label moves to Left 50 and fieldLeft is 130. A text box at
        /// Left 150 with Width 300 becomes Left 130 with Width 320, and its right edge stays at
        /// 450.
        /// </summary>
        private static void AlignLabelColumn(TabPage page) {
            try {
                var labels = new List<Label>();
                var textBoxes = new List<TextBox>();
                foreach (Control child in page.Controls) {
                    var label = child as Label;
                    if (label != null && !string.IsNullOrEmpty(label.Text) && label.Text.EndsWith(Localization.Strings.de())) labels.Add(label);
                    else { var textBox = child as TextBox; if (textBox != null) textBoxes.Add(textBox); }
                }
                // With fewer than two matching labels there is no column to align, so nothing
                // moves.
                if (labels.Count < 2) return;
                var labelRight = 0;
                foreach (var label in labels) if (label.Right > labelRight) labelRight = label.Right;
                // If the shared right edge is 40 scaled pixels or less, the page is left
                // unchanged.
                if (labelRight <= Scale(40)) return;
                foreach (var label in labels) {
                    var left = labelRight - label.Width;
                    // A label too wide to reach the shared edge is clamped to Left 8, so its right
                    // edge passes labelRight.
                    if (left < Scale(8)) left = Scale(8);
                    if (label.Left != left) label.Left = left;
                }
                var fieldLeft = labelRight + Scale(10);
                foreach (var textBox in textBoxes) {
                    // Text boxes narrower than 100 scaled pixels are skipped.
                    if (textBox.Width < Scale(100)) continue;
                    var width = textBox.Width + (textBox.Left - fieldLeft);
                    // The 100-pixel minimum width can move the right edge of a box that started
                    // far to the right of fieldLeft.
                    if (width < Scale(100)) width = Scale(100);
                    if (textBox.Left != fieldLeft) textBox.Left = fieldLeft;
                    if (textBox.Width != width) textBox.Width = width;
                }
                // Controls inside the panel use the panel's own coordinates, so panel.Left is
                // subtracted. Example: labelRight 120, panel.Left 10 and a label 60 wide give Left
                // 50 inside the panel, which puts its right edge at 120 in page terms.
                var panel = FindControl(page, Localization.Strings.kO());
                if (panel != null) {
                    var panelLabel = FindControl(panel, Localization.Strings.ks());
                    var panelField = FindControl(panel, Localization.Strings.kt());
                    if (panelLabel != null) {
                        var left = labelRight - panel.Left - panelLabel.Width;
                        if (left < Scale(8)) left = Scale(8);
                        panelLabel.Left = left;
                    }
                    if (panelField != null) {
                        var left = fieldLeft - panel.Left;
                        // The field keeps its right edge while its left moves to fieldLeft, with a
                        // minimum width of 120 scaled pixels.
                        var width = panelField.Width + (panelField.Left - left);
                        if (width < Scale(120)) width = Scale(120);
                        panelField.Left = left;
                        panelField.Width = width;
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Applies the flat style first, then overrides the colours, border, hover colours and
        /// font. A new 9.5-point bold Font is created on each call.
        /// </summary>
        public static void StylePrimaryButton(Button button) {
            FlattenButton(button);
            try {
                button.BackColor = Theme.Highlight;
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 84, 204);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(24, 69, 176);
                button.Font = new Font(Theme.BodyFont.FontFamily, 9.5f, FontStyle.Bold);
            } catch { }
        }

        /// <summary>
        /// Treats a button as primary when its text is light and its background is clearly blue.
        /// All three text channels must be above 170. The blue channel must be above 90, more than
        /// 30 above red and more than 15 above green. For example, white text on (40,100,200)
        /// passes, while any grey background fails because its channel differences are 0.
        /// </summary>
        private static bool IsPrimaryButton(Button button) {
            try {
                var fore = button.ForeColor;
                var back = button.BackColor;
                var lightText = fore.R > 170 && fore.G > 170 && fore.B > 170;
                var blueBack = back.B > 90 && back.B - back.R > 30 && back.B - back.G > 15;
                return lightText && blueBack;
            } catch { return false; }
        }

        /// <summary>
        /// For each direct-child text box, except the one named Strings.Kr(), finds the label whose
        /// vertical centre is within 11 scaled pixels and which starts to its left, keeping the one
        /// with the rightmost edge. All matched boxes are then moved right to at least the largest
        /// such edge plus 10, and none is moved left. Example at scale 1: matched label edges 100
        /// and 140 give minLeft 150, so a box at 130 moves to 150 and a box at 200 stays.
        /// </summary>
        private static void AlignTextBoxesToLabels(TabPage page) {
            try {
                var labels = new List<Label>();
                var textBoxes = new List<TextBox>();
                foreach (Control child in page.Controls) {
                    if (child is Label) labels.Add((Label)child);
                    else if (child is TextBox) textBoxes.Add((TextBox)child);
                }
                if (textBoxes.Count == 0) return;
                var minLeft = 0;
                var aligned = new List<TextBox>();
                foreach (var textBox in textBoxes) {
                    if (string.Equals(textBox.Name, Localization.Strings.Kr(), StringComparison.Ordinal)) continue;
                    var middle = textBox.Top + textBox.Height / 2;
                    Label nearest = null;
                    foreach (var label in labels) {
                        // Centres are computed with integer halving of each height, so odd heights
                        // lose half a pixel.
                        if (Math.Abs(label.Top + label.Height / 2 - middle) > Scale(11)) continue;
                        // A label that starts at or right of the box's left edge is never used for
                        // that box.
                        if (label.Left >= textBox.Left) continue;
                        if (nearest == null || label.Right > nearest.Right) nearest = label;
                    }
                    if (nearest == null) continue;
                    minLeft = Math.Max(minLeft, nearest.Right + Scale(10));
                    aligned.Add(textBox);
                }
                // If no box found a label, minLeft stays 0 and nothing moves.
                if (minLeft <= 0) return;
                foreach (var textBox in aligned) if (textBox.Left < minLeft) textBox.Left = minLeft;
            } catch { }
        }

        /// <summary>
        /// Keeps one action button on the row below the panel. The button goes right of an anchor
        /// control and is pulled back left when it would run past the page's right margin.
        /// </summary>
        private sealed class ButtonPlacementState {
            public TabPage Page;
            public Control AnchorControl;
            public Button ActionButton;
            public int RowTop;
            internal void OnResize(object sender, EventArgs e) {
                try {
                    var width = Page.ClientSize.Width;
                    // Below 400 scaled pixels of page width the button keeps its last position.
                    if (width < Scale(400)) return;
                    var left = AnchorControl != null ? AnchorControl.Right + Scale(24) : Scale(300);
                    // Example at scale 1: page width 600, anchor right edge 500 and button width
                    // 90 give left 524. Since 614 exceeds 584, left becomes max(16, 494) = 494.
                    // The top centres the button in a 26-pixel row, so a button 22 high sits at
                    // RowTop + 2.
                    if (left + ActionButton.Width > width - Scale(16)) left = Math.Max(Scale(16), width - ActionButton.Width - Scale(16));
                    PlaceControl(ActionButton, left, RowTop + Math.Max(0, (Scale(26) - ActionButton.Height) / 2));
                } catch { }
            }
        }

        /// <summary>
        /// Lays out the inner panel and moves the two named buttons into it. It then hides a hint
        /// label and field, places a label and anchor control on a row under the panel, and wires
        /// the action button to the page's Resize. Nothing happens unless the panel and both
        /// buttons are found.
        /// </summary>
        private static void LayoutTemplatePanel(TabPage page) {
            var state = new ButtonPlacementState();
            state.Page = page;
            try {
                var panel = FindControl(state.Page, Localization.Strings.kO());
                var firstButton = FindControl(state.Page, Localization.Strings.Kq());
                var secondButton = FindControl(state.Page, Localization.Strings.Kp());
                if (panel == null || firstButton == null || secondButton == null) return;
                var panelLabel = FindControl(panel, Localization.Strings.ks());
                var panelField = FindControl(panel, Localization.Strings.kt());
                // PlaceControl ignores null, so a missing panel label is skipped here. The
                // fallback field left of 126 below covers that case.
                PlaceControl(panelLabel, Scale(28), Scale(6));
                var fieldLeft = panelLabel != null && panelField != null ? panelLabel.Right + Scale(8) : Scale(126);
                try {
                    // Looks for the largest Left among the page's direct-child text boxes, so the
                    // panel field can start at the same x. The panel label then ends 8 scaled
                    // pixels before that x, but only if the label would still start at 8 or more.
                    var maxTextBoxLeft = 0;
                    foreach (var child in state.Page.Controls) {
                        var textBox = child as TextBox;
                        if (textBox != null && textBox.Left > maxTextBoxLeft) maxTextBoxLeft = textBox.Left;
                    }
                    if (maxTextBoxLeft > 0 && panelLabel != null) {
                        var labelLeft = maxTextBoxLeft - panelLabel.Width - Scale(8);
                        if (labelLeft >= Scale(8)) { panelLabel.Left = labelLeft; fieldLeft = maxTextBoxLeft; }
                    }
                } catch { }
                // Height is 0 here, so PlaceControl only moves the field; the width argument is
                // not applied.
                PlaceControl(panelField, fieldLeft, Scale(2), Scale(258));
                var secondField = FindControl(panel, Localization.Strings.ko());
                var secondLeft = panelField != null ? panelField.Right + Scale(12) : Scale(396);
                PlaceControl(secondField, secondLeft, Scale(1), Scale(166), Scale(26));
                panel.Height = Scale(36);
                // The button position assumes a second field 166 wide even when that field is
                // missing. Example at scale 1: a field ending at 388 gives secondLeft 400, so the
                // first button sits at 590 and the second at 673.
                var buttonLeft = secondLeft + Scale(166) + Scale(24);
                // Adding a control to the panel's collection takes it out of its previous parent,
                // so its coordinates now count from the panel's top-left corner.
                if (firstButton.Parent != panel) panel.Controls.Add(firstButton);
                if (secondButton.Parent != panel) panel.Controls.Add(secondButton);
                PlaceControl(firstButton, buttonLeft, Scale(1), Scale(75), Scale(26));
                PlaceControl(secondButton, buttonLeft + Scale(83), Scale(1), Scale(75), Scale(26));
                var hintLabel = FindControl(state.Page, Localization.Strings.KS());
                var hintField = FindControl(state.Page, Localization.Strings.Kr());
                // The hidden field has the same name, Kr, as the text box that
                // AlignTextBoxesToLabels skips.
                if (hintLabel != null) hintLabel.Visible = false;
                if (hintField != null) hintField.Visible = false;
                // Read after the panel height is set to 36, so the row always starts 12 scaled
                // pixels under the panel's final bottom edge.
                state.RowTop = panel.Bottom + Scale(12);
                var rowLabel = FindControl(state.Page, Localization.Strings.GT());
                state.AnchorControl = FindControl(state.Page, Localization.Strings.GU());
                state.ActionButton = FindControl(state.Page, Localization.Strings.GS()) as Button;
                if (rowLabel != null && state.AnchorControl != null) {
                    rowLabel.AutoSize = true;
                    // Converts the panel label's position to page coordinates, so the row label
                    // lines up under it.
                    var rowLeft = panelLabel != null ? panel.Left + panelLabel.Left : Scale(28);
                    PlaceControl(rowLabel, rowLeft, state.RowTop + Scale(5));
                    // AutoSize is switched on before Width is read, so the anchor control follows
                    // the label's text width.
                    var anchorLeft = rowLeft + rowLabel.Width + Scale(8);
                    PlaceControl(state.AnchorControl, anchorLeft, state.RowTop, Scale(160), Scale(26));
                }
                if (state.ActionButton != null) {
                    state.ActionButton.AutoSize = true;
                    EventHandler handler = state.OnResize;
                    // The handler is attached to the page's Resize and also run once now, so the
                    // button is placed immediately.
                    state.Page.Resize += handler;
                    handler(null, EventArgs.Empty);
                }
            } catch { }
        }

        /// <summary>
        /// Makes one control fill the page, with 28 scaled pixels left, right and bottom and 68 at
        /// the top. Example at scale 1: an 800×600 page gives bounds (28, 68, 744, 504).
        /// </summary>
        private sealed class GridResizeState {
            public TabPage Page;
            public Control Content;
            internal void OnResize(object sender, EventArgs e) {
                try {
                    var width = Page.ClientSize.Width;
                    var height = Page.ClientSize.Height;
                    // A page smaller than 400×200 scaled pixels leaves the control where it was
                    // last placed.
                    if (width < Scale(400) || height < Scale(200)) return;
                    PlaceControl(Content, Scale(28), Scale(68), width - Scale(28) - Scale(28), height - Scale(68) - Scale(28));
                } catch { }
            }
        }

        private static void LayoutGridPage(TabPage page) {
            var state = new GridResizeState();
            state.Page = page;
            try {
                state.Content = FindControl(state.Page, Localization.Strings.KH());
                if (state.Content == null) return;
                EventHandler handler = state.OnResize;
                state.Page.Resize += handler;
                handler(null, EventArgs.Empty);
            } catch { }
        }

        /// <summary>
        /// Lays out five controls in one row on a splitter panel. Four of them start right of the
        /// panel's left-hand controls and shrink together when space is short, and the fifth is
        /// pinned to the right edge.
        /// </summary>
        private sealed class TopBarState {
            public SplitterPanel Panel;
            public Control FirstControl;
            public Control SecondControl;
            public Control ThirdControl;
            public Control FourthControl;
            public Control FifthControl;
            internal void OnPanelResize(object sender, EventArgs e) {
                try {
                    var width = Panel.ClientSize.Width;
                    // These two controls are looked up again on every resize, and the row starts
                    // after whichever right edge is furthest right, with a minimum of 430 scaled
                    // pixels.
                    var leftCombo = FindControl(Panel, Localization.Strings.jm());
                    var leftBox = FindControl(Panel, Localization.Strings.js());

                    var leftEdge = Scale(430);
                    if (leftCombo != null) leftEdge = Math.Max(leftEdge, leftCombo.Right);
                    if (leftBox != null) leftEdge = Math.Max(leftEdge, leftBox.Right);

                    var x = leftEdge + Scale(16);
                    var top = Scale(30);
                    var height = Scale(32);

                    var lastWidth = Scale(105);
                    var margin = Scale(16);

                    // Width left for the four controls after reserving the right margin, the fifth
                    // control and a 12-pixel gap.
                    var available = width - margin - lastWidth - Scale(12) - x;
                    // At scale 1 this is 130 + 120 + 96 + 110 + 3 × 10 = 486.
                    var preferred = Scale(130) + Scale(120) + Scale(96) + Scale(110) + Scale(10) * 3;

                    // Shrinks the row only when it does not fit, and never below 62 %. When
                    // available is 0 or less the ratio stays 1. Example at scale 1: width 1000
                    // with leftEdge 430 gives x 446 and available 421. The ratio is 0.866, giving
                    // widths 112, 103, 83 and 95 with gaps of 8, for 417 in total.
                    var ratio = (preferred > 0 && available > 0 && preferred > available) ? Math.Max(0.62, (double)available / preferred) : 1.0;

                    // Each width is truncated toward zero after scaling by the ratio.
                    var firstWidth = (int)(Scale(130) * ratio);
                    var secondWidth = (int)(Scale(120) * ratio);
                    var thirdWidth = (int)(Scale(96) * ratio);
                    var fourthWidth = (int)(Scale(110) * ratio);
                    var gap = (int)(Scale(10) * ratio);

                    PlaceControl(FirstControl, x, top, firstWidth, height);
                    x += firstWidth + gap;
                    PlaceControl(SecondControl, x, top, secondWidth, height);
                    x += secondWidth + gap;
                    PlaceControl(ThirdControl, x, top, thirdWidth, height);
                    x += thirdWidth + gap;
                    PlaceControl(FourthControl, x, top, fourthWidth, height);

                    // The fifth control sits at width − 16 − 105, so at the 62 % floor it can
                    // overlap the fourth control. Panels 420 scaled pixels wide or less leave it
                    // in place.
                    if (width > Scale(420)) PlaceControl(FifthControl, width - margin - lastWidth, top, lastWidth, height);
                } catch { }
            }
        }

        /// <summary>
        /// Styles one button as primary, then wires the row layout on the splitter's first panel.
        /// </summary>
        private static void LayoutTopBar(TabPage page) {
            try {
                var actionButton = FindControl(page, Localization.Strings.jN()) as Button;
                if (actionButton != null) StylePrimaryButton(actionButton);
            } catch { }
            // A separate try, so a failure while styling does not stop the layout wiring.
            try {
                var state = new TopBarState();
                var splitter = FindControl(page, Localization.Strings.jj()) as SplitContainer;
                if (splitter == null) return;
                state.Panel = splitter.Panel1;
                state.FirstControl = FindControl(state.Panel, Localization.Strings.jP());
                state.SecondControl = FindControl(state.Panel, Localization.Strings.jO());
                state.ThirdControl = FindControl(state.Panel, Localization.Strings.jL());
                // The fourth control is looked up by the same name, jN, as the button styled
                // above, but this time only inside Panel1.
                state.FourthControl = FindControl(state.Panel, Localization.Strings.jN());
                state.FifthControl = FindControl(state.Panel, Localization.Strings.jK());
                // All five controls must exist, otherwise no handler is attached.
                if (state.FirstControl == null || state.SecondControl == null || state.ThirdControl == null || state.FourthControl == null || state.FifthControl == null) return;
                EventHandler handler = state.OnPanelResize;
                state.Panel.Resize += handler;
                handler(null, EventArgs.Empty);
            } catch { }
        }

        /// <summary>
        /// Holds the controls of a three-row form on the outer splitter's left panel. It also holds
        /// the two splitters whose positions the handlers keep updated.
        /// </summary>
        private sealed class SplitLayoutState {
            public SplitContainer FieldSplitter;
            public SplitterPanel LeftPanel;
            public Control FirstLabel;
            public Control SecondLabel;
            public Control ThirdLabel;
            public Control TopSaveButton;
            public Control TopHintLabel;
            public Control FirstEdit;
            public Control FirstSideButton;
            public Control FirstSideAction;
            public Control SecondHintLabel;
            public Control SecondEdit;
            public Control SecondField;
            public Control ThirdEdit;
            public Control ThirdLeadLabel;
            public Control ThirdActionButton;
            public Control FourthLabel;
            public Control FourthField;
            public Control FifthLabel;
            public Control FifthField;
            public Control TopClearButton;
            public SplitContainer OuterSplitter;

            /// <summary>
            /// Keeps the inner splitter at 46 % of its width once it is wider than 700 scaled
            /// pixels. Example: width 1000 gives 460. The 2-pixel tolerance avoids setting it again
            /// over rounding differences.
            /// </summary>
            internal void OnSplitterResize(object sender, EventArgs e) {
                try {
                    var width = FieldSplitter.Width;
                    if (width > Scale(700) && Math.Abs(FieldSplitter.SplitterDistance - (int)(width * 0.46)) > 2) FieldSplitter.SplitterDistance = (int)(width * 0.46);
                } catch { }
            }

            /// <summary>
            /// Lays out three rows of fixed 30-pixel height when the left panel is at least 700
            /// scaled pixels wide. The three labels go in a measured left column, with the edit
            /// fields and side controls after them, and the save and clear buttons pinned
            /// top-right. It then moves the outer splitter to just below the third row.
            /// </summary>
            internal void OnLayoutChanged(object sender, EventArgs e) {
                try {
                    var width = LeftPanel.ClientSize.Width;
                    if (width < Scale(700)) return;

                    // These row offsets are not scaled: rows start at 10, 46 and 82, each 30 high
                    // with a 6-pixel gap.
                    var padding = 10;
                    var firstRow = padding;
                    var secondRow = firstRow + 30 + 6;
                    var thirdRow = secondRow + 30 + 6;

                    var labelWidth = 0;
                    foreach (var label in new Control[] { FirstLabel, SecondLabel, ThirdLabel }) {
                        // The label column is as wide as the widest measured text of the three
                        // labels. When none of them exists, a default of 90 scaled pixels is used.
                        if (label != null) labelWidth = Math.Max(labelWidth, TextRenderer.MeasureText(label.Text, label.Font).Width);
                    }
                    if (labelWidth <= 0) labelWidth = Scale(90);

                    // Example at scale 1: a label width of 80 gives fieldLeft 102.
                    var fieldLeft = 12 + labelWidth + Scale(10);

                    var clearWidth = Scale(102);
                    var saveWidth = TopSaveButton != null ? Math.Max(Scale(96), TopSaveButton.Width) : Scale(100);

                    // Example at scale 1 with panel width 900 and a save button 96 wide: clearLeft
                    // is 786 and saveLeft is 682.
                    var clearLeft = width - Scale(12) - clearWidth;
                    var saveLeft = clearLeft - Scale(8) - saveWidth;

                    // The side field is one fifth of the width, clamped to 140–210 scaled pixels.
                    // Width 900 gives 180, with left 708.
                    var sideFieldWidth = Math.Min(Scale(210), Math.Max(Scale(140), width / 5));
                    var sideFieldLeft = width - Scale(12) - sideFieldWidth;

                    var sideButtonWidth = Scale(78);
                    var sideActionWidth = Scale(100);

                    var hintWidth = TopHintLabel != null ? TextRenderer.MeasureText(TopHintLabel.Text, TopHintLabel.Font).Width : 0;
                    var editRight = saveLeft - Scale(14);
                    var editOffset = fieldLeft + sideButtonWidth + Scale(8) + sideActionWidth + Scale(10);
                    // Continuing the example: editRight is 668 and editOffset is 102 + 78 + 8 +
                    // 100 + 10 = 298. A hint 120 wide leaves 238 for the edit, so the hint is
                    // shown. A hint 200 wide would leave 158, so the hint is hidden and the edit
                    // gets 370.
                    var editWidth = editRight - editOffset - (hintWidth > 0 ? hintWidth + Scale(12) : 0);

                    var showHint = editWidth >= Scale(200);
                    if (!showHint) editWidth = editRight - editOffset;

                    // The edit never gets narrower than 160 scaled pixels, even if it then reaches
                    // the buttons.
                    if (editWidth < Scale(160)) editWidth = Scale(160);

                    // Labels are centred in the 30-pixel row using integer halving. A label 15
                    // high sits 7 pixels down.
                    PlaceControl(FirstLabel, 12, firstRow + (30 - (FirstLabel != null ? FirstLabel.Height : Scale(16))) / 2);

                    PlaceControl(FirstEdit, fieldLeft, firstRow + (30 - Scale(24)) / 2, editWidth, Scale(24));
                    var sideLeft = fieldLeft + editWidth + Scale(8);

                    PlaceControl(FirstSideButton, sideLeft, firstRow + (30 - Scale(28)) / 2, sideButtonWidth, Scale(28));
                    PlaceControl(FirstSideAction, sideLeft + sideButtonWidth + Scale(8), firstRow + (30 - Scale(28)) / 2, sideActionWidth, Scale(28));

                    if (TopHintLabel != null) {
                        // The hint's colour is set on every layout pass.
                        TopHintLabel.ForeColor = Color.FromArgb(130, 130, 130);
                        TopHintLabel.Visible = showHint;
                        if (showHint) PlaceControl(TopHintLabel, sideLeft + sideButtonWidth + Scale(8) + sideActionWidth + Scale(12), firstRow + (30 - Math.Max(Scale(16), TopHintLabel.Height)) / 2);
                    }

                    var secondHintWidth = SecondHintLabel != null ? TextRenderer.MeasureText(SecondHintLabel.Text, SecondHintLabel.Font).Width : 0;
                    PlaceControl(SecondLabel, 12, secondRow + (30 - (SecondLabel != null ? SecondLabel.Height : Scale(16))) / 2);
                    // The second edit stretches up to the hint text and side field on its right,
                    // with a minimum width of 160 scaled pixels.
                    PlaceControl(SecondEdit, fieldLeft, secondRow + (30 - Scale(24)) / 2, Math.Max(Scale(160), sideFieldLeft - Scale(10) - secondHintWidth - Scale(14) - fieldLeft), Scale(24));
                    if (SecondHintLabel != null && SecondField != null) {
                        PlaceControl(SecondHintLabel, sideFieldLeft - Scale(8) - secondHintWidth, secondRow + (30 - SecondHintLabel.Height) / 2);
                        PlaceControl(SecondField, sideFieldLeft, secondRow + (30 - Scale(24)) / 2, sideFieldWidth, Scale(24));
                        // Bringing these to the front keeps them drawn above the second edit
                        // wherever the two overlap.
                        SecondHintLabel.BringToFront();
                        SecondField.BringToFront();
                    }

                    PlaceControl(ThirdLabel, 12, thirdRow + (30 - (ThirdLabel != null ? ThirdLabel.Height : Scale(16))) / 2);
                    // The third row flows left to right, advancing x by each measured label width,
                    // and each label/field pair is placed only when both exist.
                    var x = fieldLeft;
                    PlaceControl(ThirdEdit, x, thirdRow + (30 - Scale(24)) / 2, Scale(110), Scale(24));
                    x += Scale(110) + Scale(8);
                    if (ThirdLeadLabel != null && ThirdActionButton != null) {
                        PlaceControl(ThirdLeadLabel, x, thirdRow + (30 - ThirdLeadLabel.Height) / 2);
                        x += TextRenderer.MeasureText(ThirdLeadLabel.Text, ThirdLeadLabel.Font).Width + Scale(6);
                        PlaceControl(ThirdActionButton, x, thirdRow + (30 - Scale(24)) / 2, Scale(64), Scale(24));
                        x += Scale(64) + Scale(14);
                    }
                    if (FourthLabel != null && FourthField != null) {
                        PlaceControl(FourthLabel, x, thirdRow + (30 - FourthLabel.Height) / 2);
                        x += TextRenderer.MeasureText(FourthLabel.Text, FourthLabel.Font).Width + Scale(6);
                        PlaceControl(FourthField, x, thirdRow + (30 - Scale(24)) / 2, Scale(90), Scale(24));
                    }

                    // This button is looked up by name on every pass. When it exists, the fifth
                    // field loses 58 scaled pixels of width to make room for it beside the field.
                    var extraButton = FindControl(LeftPanel, Localization.Strings.GI());
                    var extraWidth = Scale(52);
                    if (FifthLabel != null && FifthField != null) {
                        var fifthLabelWidth = TextRenderer.MeasureText(FifthLabel.Text, FifthLabel.Font).Width;
                        PlaceControl(FifthLabel, sideFieldLeft - Scale(8) - fifthLabelWidth - (extraButton != null ? extraWidth + Scale(6) : 0), thirdRow + (30 - FifthLabel.Height) / 2);
                        var fifthWidth = sideFieldWidth - (extraButton != null ? extraWidth + Scale(6) : 0);
                        PlaceControl(FifthField, sideFieldLeft, thirdRow + (30 - Scale(24)) / 2, fifthWidth, Scale(24));
                        if (extraButton != null) PlaceControl(extraButton, sideFieldLeft + fifthWidth + Scale(6), thirdRow + (30 - Scale(24)) / 2, extraWidth, Scale(24));
                        FifthLabel.BringToFront();
                        FifthField.BringToFront();
                    }

                    if (TopSaveButton != null) PlaceControl(TopSaveButton, saveLeft, firstRow + (30 - Scale(30)) / 2, saveWidth, Scale(30));
                    if (TopClearButton != null) PlaceControl(TopClearButton, clearLeft, firstRow + (30 - Scale(30)) / 2, clearWidth, Scale(30));

                    // At scale 1 the target is 82 + 30 + 10 = 122. The splitter moves only when
                    // the outer container is more than 120 scaled pixels taller than that.
                    // Panel1MinSize is set to 0 first, because a SplitterDistance below the
                    // panel's minimum size would be refused.
                    var splitterTarget = thirdRow + 30 + padding;
                    if (OuterSplitter.Height > splitterTarget + Scale(120) && OuterSplitter.SplitterDistance != splitterTarget) {
                        try {
                            OuterSplitter.Panel1MinSize = 0;
                            OuterSplitter.SplitterDistance = splitterTarget;
                        } catch { }
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Finds the outer splitter and works within its first panel, and optionally wires the
        /// inner splitter. It looks up every form control inside the left panel. The layout handler
        /// is attached to both the left panel and the outer splitter, and then run once.
        /// </summary>
        private static void LayoutSplitPage(TabPage page) {
            try {
                var state = new SplitLayoutState();
                state.OuterSplitter = FindControl(page, Localization.Strings.kV()) as SplitContainer;
                if (state.OuterSplitter == null) return;
                state.LeftPanel = state.OuterSplitter.Panel1;
                state.FieldSplitter = FindControl(page, Localization.Strings.LM()) as SplitContainer;
                if (state.FieldSplitter != null) {
                    // With FixedPanel.None neither panel keeps a fixed size when the splitter is
                    // resized, and OnSplitterResize resets the distance after each resize.
                    state.FieldSplitter.FixedPanel = FixedPanel.None;
                    EventHandler splitterHandler = state.OnSplitterResize;
                    state.FieldSplitter.Resize += splitterHandler;
                    splitterHandler(null, EventArgs.Empty);
                }
                state.FirstEdit = FindControl(state.LeftPanel, Localization.Strings.Ll());
                state.SecondEdit = FindControl(state.LeftPanel, Localization.Strings.LL());
                state.FirstSideButton = FindControl(state.LeftPanel, Localization.Strings.Lg());
                state.FirstSideAction = FindControl(state.LeftPanel, Localization.Strings.LH());
                state.TopHintLabel = FindControl(state.LeftPanel, Localization.Strings.kX());
                state.TopSaveButton = FindControl(state.LeftPanel, Localization.Strings.Lc());
                state.TopClearButton = FindControl(state.LeftPanel, Localization.Strings.Lb());
                state.FirstLabel = FindControl(state.LeftPanel, Localization.Strings.LK());
                state.SecondLabel = FindControl(state.LeftPanel, Localization.Strings.LJ());
                state.ThirdLabel = FindControl(state.LeftPanel, Localization.Strings.Lf());
                state.ThirdEdit = FindControl(state.LeftPanel, Localization.Strings.kZ());
                state.ThirdLeadLabel = FindControl(state.LeftPanel, Localization.Strings.Le());
                state.ThirdActionButton = FindControl(state.LeftPanel, Localization.Strings.kY());
                state.FourthLabel = FindControl(state.LeftPanel, Localization.Strings.LA());
                state.FourthField = FindControl(state.LeftPanel, Localization.Strings.kz());
                state.SecondHintLabel = FindControl(state.LeftPanel, Localization.Strings.kW());
                state.SecondField = FindControl(state.LeftPanel, Localization.Strings.kv());
                state.FifthLabel = FindControl(state.LeftPanel, Localization.Strings.Ld());
                state.FifthField = FindControl(state.LeftPanel, Localization.Strings.kw());
                // Only the first edit and its two side controls are required. Every other field
                // may be null, and OnLayoutChanged and PlaceControl handle that.
                if (state.FirstEdit == null || state.FirstSideButton == null || state.FirstSideAction == null) return;
                EventHandler layoutHandler = state.OnLayoutChanged;
                state.LeftPanel.Resize += layoutHandler;
                state.OuterSplitter.Resize += layoutHandler;
                layoutHandler(null, EventArgs.Empty);
            } catch { }
        }

        /// <summary>
        /// Depth-first, pre-order search by exact ordinal Name that can return the starting control
        /// itself. The first match in child order wins, and each call walks the tree again.
        /// </summary>
        private static Control FindControl(Control parent, string name) {
            if (string.Equals(parent.Name, name, StringComparison.Ordinal)) return parent;
            foreach (Control child in parent.Controls) {
                var found = FindControl(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Sets full bounds only when both width and height are positive. Otherwise only the
        /// location changes, so passing a width without a height moves the control without resizing
        /// it.
        /// </summary>
        private static void PlaceControl(Control control, int left, int top, int width = 0, int height = 0) {
            if (control == null) return;
            try {
                if (width > 0 && height > 0) control.SetBounds(left, top, width, height);
                else control.Location = new Point(left, top);
            } catch { }
        }

        /// <summary>
        /// Keeps the page and its looked-up controls, so each Resize repeats the same layout
        /// without searching for the controls again.
        /// </summary>
        private sealed class FieldLayoutState {
            public TabPage Page;
            public Dictionary<string, Control> ControlsByName;
            internal void OnResize(object sender, EventArgs e) {
                try { LayoutMainFields(Page, ControlsByName); } catch { }
            }
        }

        /// <summary>
        /// Looks up 22 named controls once and skips the layout unless at least one of the two list
        /// views exists. It styles the start button, attaches the resize handler and runs the first
        /// layout. The dictionary is then cached in PageLayouts for RefreshTabLayouts.
        /// </summary>
        private static void LayoutMainPage(TabPage page) {
            var state = new FieldLayoutState();
            state.Page = page;
            state.ControlsByName = new Dictionary<string, Control>();
            var ids = new[] { Localization.Strings.jd(), Localization.Strings.jD(), Localization.Strings.JG(), Localization.Strings.jc(), Localization.Strings.JK(), Localization.Strings.ja(), Localization.Strings.jA(), Localization.Strings.Jy(), Localization.Strings.JW(), Localization.Strings.Jv(), Localization.Strings.Jx(), Localization.Strings.JX(), Localization.Strings.JV(), Localization.Strings.JN(), Localization.Strings.JQ(), Localization.Strings.JR(), Localization.Strings.JS(), Localization.Strings.JT(), Localization.Strings.Jk(), Localization.Strings.jF(), Localization.Strings.Gx(), Localization.Strings.je() };
            foreach (var id in ids) {
                var found = FindControl(state.Page, id);
                // A control that is not found is simply left out of the dictionary, and
                // PlaceByName skips names it cannot find.
                if (found != null) state.ControlsByName[id] = found;
            }
            if (!state.ControlsByName.ContainsKey(Localization.Strings.JT()) && !state.ControlsByName.ContainsKey(Localization.Strings.Jk())) return;
            Control startButton;
            if (state.ControlsByName.TryGetValue(Localization.Strings.JN(), out startButton) && startButton is Button) StylePrimaryButton((Button)startButton);
            EventHandler handler = state.OnResize;
            state.Page.Resize += handler;
            LayoutMainFields(state.Page, state.ControlsByName);
            // The indexer replaces any earlier entry for the same page.
            PageLayouts[state.Page] = state.ControlsByName;
        }

        /// <summary>
        /// Cached control dictionaries per page, filled only by LayoutMainPage and read by
        /// RefreshTabLayouts.
        /// </summary>
        private static readonly Dictionary<TabPage, Dictionary<string, Control>> PageLayouts =
            new Dictionary<TabPage, Dictionary<string, Control>>();

        /// <summary>
        /// Runs the main-page layout again for cached pages only. The Gx control is looked up again
        /// each time, so a control with that name added after the first layout is included, and the
        /// JW control is made visible before the layout runs.
        /// </summary>
        public static void RefreshTabLayouts(TabControl tabs) {
            if (tabs == null) return;
            try {
                foreach (TabPage page in tabs.TabPages) {
                    Dictionary<string, Control> cached;
                    if (!PageLayouts.TryGetValue(page, out cached) || cached == null) continue;
                    var saveControl = FindControl(page, Localization.Strings.Gx());
                    if (saveControl != null) cached[Localization.Strings.Gx()] = saveControl;
                    var settingsHint = FindControl(page, Localization.Strings.JW());
                    if (settingsHint != null) settingsHint.Visible = true;
                    LayoutMainFields(page, cached);
                }
            } catch { }
        }

        private static void LayoutMainFields(TabPage page, Dictionary<string, Control> controls) {
            var width = page.ClientSize.Width;
            var height = page.ClientSize.Height;
            // Below 400×300 scaled pixels nothing moves.
            if (width < Scale(400) || height < Scale(300)) return;
            var margin = Scale(16);
            var bottom = height - Scale(12);
            Control footer;
            // The lists end 10 scaled pixels above the footer when the footer is visible, and 12
            // above the page bottom when it is not.
            if (controls.TryGetValue(Localization.Strings.jF(), out footer) && footer != null && footer.Visible) bottom = footer.Top - Scale(10);
            // The default top of 64 is not scaled. It is replaced by the position under a
            // PageHeader when one can be measured.
            var top = 64;
            try {
                var form = page.FindForm();
                // Both window handles must already exist; otherwise the default top is kept.
                if (form != null && form.IsHandleCreated && page.IsHandleCreated) {
                    foreach (Control child in form.Controls) {
                        if (child is PageHeader) {
                            // child.Bottom is in form client coordinates, so the form's client
                            // origin on screen is added to it, then the page's screen top is
                            // subtracted. Example: client origin at screen Y 100, header Bottom 80
                            // and page top at screen Y 150 give top = 180 − 150 + 12 = 42.
                            var headerBottom = form.PointToScreen(Point.Empty).Y + child.Bottom;
                            var pageTop = page.PointToScreen(Point.Empty).Y;
                            top = headerBottom - pageTop + 12;
                            break;
                        }
                    }
                }
            } catch { }
            // Keeps at least 12 pixels above the first row, even when the header extends below the
            // page top.
            if (top < 12) top = 12;

            // The start button is 150×64 at the right margin. The Gx control, 30 high, sits 17
            // pixels lower, which centres it against the 64-pixel button.
            PlaceByName(controls, Localization.Strings.JN(), width - margin - Scale(150), top, Scale(150), Scale(64));
            PlaceByName(controls, Localization.Strings.Gx(), width - margin - Scale(150) - Scale(12) - Scale(100), top + Scale(17), Scale(100), Scale(30));

            // Example at scale 1 with width 1000: the start button sits at 834, Gx at 722 and the
            // 330-wide settings block at 480.
            var settingsLeft = width - margin - Scale(150) - Scale(24) - Scale(330);
            PlaceByName(controls, Localization.Strings.JW(), settingsLeft, top + Scale(6));
            // Only a width is passed here, so the control is moved but keeps its size.
            PlaceByName(controls, Localization.Strings.Jv(), settingsLeft + Scale(96), top + Scale(2), Scale(72));
            PlaceByName(controls, Localization.Strings.Jx(), settingsLeft, top + Scale(34));
            PlaceByName(controls, Localization.Strings.JX(), settingsLeft + Scale(96), top + Scale(30), Scale(72));
            PlaceByName(controls, Localization.Strings.JV(), settingsLeft + Scale(174), top + Scale(34));

            PlaceByName(controls, Localization.Strings.jd(), margin, top + Scale(6));
            var firstLabel = controls.ContainsKey(Localization.Strings.jd()) ? controls[Localization.Strings.jd()] : null;
            // The label is moved to the left margin first, and the field is placed 8 scaled
            // pixels after its right edge.
            var firstLeft = firstLabel != null ? MoveToLeft(firstLabel, margin) : margin + Scale(82);
            // Only a width is passed, so this field is moved and keeps its current size.
            PlaceByName(controls, Localization.Strings.jD(), firstLeft, top + Scale(1), Scale(260));

            // The options sit 36 scaled pixels under the top, with four stacked items spaced 22
            // apart after their label.
            var optionsTop = top + Scale(36);
            PlaceByName(controls, Localization.Strings.JG(), margin, optionsTop);
            // AutoSize is set before Right is read, so the options start 10 scaled pixels after
            // the label's own text width.
            AutoSizeLabel(controls, Localization.Strings.JG());
            var optionsLabel = controls.ContainsKey(Localization.Strings.JG()) ? controls[Localization.Strings.JG()] : null;
            var optionsLeft = optionsLabel != null ? optionsLabel.Right + Scale(10) : margin + Scale(90);
            PlaceByName(controls, Localization.Strings.jc(), optionsLeft, optionsTop);
            PlaceByName(controls, Localization.Strings.JK(), optionsLeft, optionsTop + Scale(22));
            PlaceByName(controls, Localization.Strings.Jy(), optionsLeft, optionsTop + Scale(44));
            PlaceByName(controls, Localization.Strings.je(), optionsLeft, optionsTop + Scale(66));
            foreach (var name in new[] { Localization.Strings.jc(), Localization.Strings.JK(), Localization.Strings.Jy(), Localization.Strings.je() }) {
                AutoSizeLabel(controls, name);
            }

            // A second label and value row sits 92 scaled pixels under the options top, with the
            // value placed after the auto-sized label.
            PlaceByName(controls, Localization.Strings.ja(), margin, optionsTop + Scale(92));
            AutoSizeLabel(controls, Localization.Strings.ja());
            var extraLabel = controls.ContainsKey(Localization.Strings.ja()) ? controls[Localization.Strings.ja()] : null;
            var extraLeft = extraLabel != null ? extraLabel.Right + Scale(10) : margin + Scale(90);
            PlaceByName(controls, Localization.Strings.jA(), extraLeft, optionsTop + Scale(92));
            AutoSizeLabel(controls, Localization.Strings.jA());

            // Three 112×30 buttons spaced 120 apart, which leaves an 8-pixel gap between them.
            var buttonsTop = optionsTop + Scale(122);
            PlaceByName(controls, Localization.Strings.JQ(), margin, buttonsTop, Scale(112), Scale(30));
            PlaceByName(controls, Localization.Strings.JR(), margin + Scale(120), buttonsTop, Scale(112), Scale(30));
            PlaceByName(controls, Localization.Strings.JS(), margin + Scale(240), buttonsTop, Scale(112), Scale(30));

            var listTop = buttonsTop + Scale(44);
            // When fewer than 60 scaled pixels would remain for the lists, they start 60 under the
            // top instead and cover the controls above. Example at scale 1: height 320 gives
            // bottom 308 and a listTop of 266, which is at least 248, so listTop becomes 124.
            if (listTop >= bottom - Scale(60)) listTop = top + Scale(60);
            // The left list takes 46 % of the inner width. Below 320, the right list gets 360 and
            // the left list the rest, with a minimum of 240. Example at width 600: inner width 552
            // gives 253, which becomes max(240, 192) = 240.
            var leftWidth = (int)((width - margin * 2 - Scale(16)) * 0.46);
            if (leftWidth < Scale(320)) leftWidth = Math.Max(Scale(240), width - margin * 2 - Scale(16) - Scale(360));
            PlaceByName(controls, Localization.Strings.JT(), margin, listTop, leftWidth, bottom - listTop);
            var rightLeft = margin + leftWidth + Scale(16);
            // The right list fills from 16 scaled pixels after the left list to the right margin.
            PlaceByName(controls, Localization.Strings.Jk(), rightLeft, listTop, width - margin - rightLeft, bottom - listTop);
        }

        /// <summary>
        /// Moves the control to the given x and returns where a following field should start: 8
        /// scaled pixels after its new right edge. If that fails, it returns left + 82 scaled
        /// pixels.
        /// </summary>
        private static int MoveToLeft(Control control, int left) {
            try {
                control.Location = new Point(left, control.Top);
                return control.Right + Scale(8);
            } catch { return left + Scale(82); }
        }

        /// <summary>
        /// Skips names that are missing from the dictionary or mapped to null.
        /// </summary>
        private static void PlaceByName(Dictionary<string, Control> controls, string name, int left, int top, int width = 0, int height = 0) {
            Control control;
            if (controls.TryGetValue(name, out control) && control != null) PlaceControl(control, left, top, width, height);
        }

        /// <summary>
        /// Only acts on Labels. It turns AutoSize on and replaces text equal to the value of
        /// Strings.aU() with the value of Strings.e().
        /// </summary>
        private static void AutoSizeLabel(Dictionary<string, Control> controls, string name) {
            Control control;
            if (!controls.TryGetValue(name, out control) || control == null) return;
            var label = control as Label;
            if (label == null) return;
            try {
                label.AutoSize = true;
                if (label.Text == Localization.Strings.aU()) label.Text = Localization.Strings.e();
            } catch { }
        }
    }
}
