/*
 * Holds Form1's numeric-aware file-name comparison and its button click handlers, each of which
 * forwards to one other Form1 method.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Net.WebSockets;
using System.Reflection.Emit;
using System.Windows.Forms;
using Newtonsoft.Json;
using Microsoft.Web.WebView2.Core;


namespace 产品图片生成
{
    public partial class Form1 : Form
    {
        private int CompareByNumericName(System.IO.FileInfo x, System.IO.FileInfo y)
        {
            int xNumber; bool xParsed = int.TryParse(ExtractNumberFromFileName(x.Name), out xNumber);
            int yNumber; bool yParsed = int.TryParse(ExtractNumberFromFileName(y.Name), out yNumber);
            // Numbers decide only when both names parse and differ: if the extracted values are 2
            // and 10, the result is negative, so 2 sorts first even though "10" is ordinally
            // smaller. Otherwise the full names are compared ordinally.
            if (xParsed && yParsed && xNumber != yNumber) return xNumber.CompareTo(yNumber);
            return string.Compare(x.Name, y.Name, StringComparison.Ordinal);
        }



        private void RunStartupCheck()
        {
            AppGuard.ShowStartupCheck(this);
        }

        private void OnSchemeButtonClick(object sender, EventArgs e)
        {
            OpenWelnerexScheme();
        }
        private void OnPlcmButtonClick(object sender, EventArgs e)
        {
            OpenWelnerexPlcm();
        }

        private void OnDevicesButtonClick(object sender, EventArgs e)
        {
            OpenDevices();
        }

        private void OnRefreshButtonClick(object sender, EventArgs e)
        {
            // The refresh button does nothing but re-run the listener start attempt.
            TryStartListener();
        }
    }
}
