/*
 * Turns text into usable file names, pulls capture group 1 out of regex matches, downloads files
 * and fetches web pages as text. Downloads go first to an external aria2c.exe process. Its output
 * lines are sent to the window through OutputHandler, and the window's stop_flag is checked about
 * once a second while the process runs. Whether the target file exists decides every later step: a
 * WebClient retry at the same path, then a retry at the shorter fileName, then a line in lost.txt.
 * Errors are not thrown to the caller; they are reported with Dispatcher.Invoke to the window's
 * textbox_add, with a numeric code as the second argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Configuration;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using HtmlAgilityPack;

namespace WpfApp5
{
    class kinshi_class
    {
        //ファイル名に使えない「\ / : * ? " < > |」の記号と改行とタブを削除する関数
        public static string kinshi_kansu(string text)
        {
            // Decoding comes first so that entities turn into real characters before the removals
            // run, and those characters are then stripped too; for example "a&amp;b/c" becomes
            // "a&bc" and "&quot;x&quot;" becomes "x".
            text = System.Web.HttpUtility.HtmlDecode(text);
            text = text.Replace("?", "");
            text = text.Replace("|", "");
            text = text.Replace("<", "");
            text = text.Replace(">", "");
            text = text.Replace("/", "");
            text = text.Replace(":", "");
            text = text.Replace("*", "");
            text = text.Replace("\\", "");
            text = text.Replace("\"", "");
            // \r と \n をそれぞれ削除する（\r\n も消える）
            text = text.Replace("\r", "");
            text = text.Replace("\n", "");
            // Only the listed characters plus CR, LF and tab are removed; spaces, dots and other
            // control characters stay, so the result can still start or end with a space or a dot.
            text = text.Replace("\t", "");
            return text;
        }
    }

    /// <summary>
    /// Static helpers that run a case-insensitive pattern and return capture group 1. A bad pattern
    /// is reported to the window and an empty result is returned instead of throwing.
    /// </summary>
    class reg_chu_class
    {
        /// <summary>
        /// Returns the distinct group-1 values in the order they first appear; for example the
        /// pattern id=(\d+) on "id=1 id=2 id=1" gives [1, 2]. If the pattern has no group 1, each
        /// match yields "", so the list holds a single empty string.
        /// </summary>
        public static ArrayList reg_chu_kan_Array(string text, string reg_st, MainWindow _Form1)
        {
            ArrayList reg_kan_array = new ArrayList();
            try
            {
                var reg_syougosei = new Regex(reg_st, RegexOptions.IgnoreCase);
                var mc = reg_syougosei.Match(text);
                while (mc.Success)
                {
                    if (!reg_kan_array.Contains(mc.Groups[1].Value))
                    {
                        reg_kan_array.Add(mc.Groups[1].Value);
                    }
                    mc = mc.NextMatch();
                }
            }
            catch (Exception er)
            {
                // An invalid pattern (ArgumentException) or a null text lands here, and whatever
                // was collected before the failure is returned.
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), er.Message, 2);
            }
            return reg_kan_array;
        }
        /// <summary>
        /// Same extraction as reg_chu_kan_Array with a typed list, but null or empty text returns
        /// an empty list at once and never reaches Regex.Match.
        /// </summary>
        public static List<string> reg_chu_dup_Array(string text, string reg_st, MainWindow _Form1)
        {
            List<string> reg_kan_list = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return reg_kan_list;
            }
            try
            {
                var reg_syougosei = new Regex(reg_st, RegexOptions.IgnoreCase);
                var mc = reg_syougosei.Match(text);
                while (mc.Success)
                {
                    if (!reg_kan_list.Contains(mc.Groups[1].Value))
                    {
                        reg_kan_list.Add(mc.Groups[1].Value);
                    }
                    mc = mc.NextMatch();
                }
            }
            catch (Exception er)
            {
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), er.Message, 2);
            }
            return reg_kan_list;
        }

        /// <summary>
        /// Returns group 1 of the last match, not the first: id=(\d+) on "id=1 id=2" gives "2". Up
        /// to three passes run with different options, and a later pass runs only while the result
        /// is still empty.
        /// </summary>
        public static string reg_chu_kan(string text, string reg_st, MainWindow _Form1)
        {
            string hold_result = "";
            try
            {
                var reg_hold = new Regex(reg_st, RegexOptions.IgnoreCase);
                var mc = reg_hold.Match(text);
                while (mc.Success)
                {
                    hold_result = mc.Groups[1].Value;
                    mc = mc.NextMatch();
                }
            }
            catch (Exception er)
            {
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), er.Message, 2);
            }
            // The second pass adds Singleline, so "." also matches newlines and a capture can span
            // several lines. A last match that captures an empty string also triggers this retry.
            if (string.IsNullOrEmpty(hold_result))
            {
                try
                {
                    var reg_hold2 = new Regex(reg_st, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    var mc = reg_hold2.Match(text);
                    while (mc.Success)
                    {
                        hold_result = mc.Groups[1].Value;
                        mc = mc.NextMatch();
                    }
                }
                catch (Exception er)
                {
                    _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), er.Message, 2);
                }
            }
            // The third pass uses Multiline, so ^ and $ match at every line break. If this pass is
            // empty too, "" is returned, and an invalid pattern ends up reported three times.
            if (string.IsNullOrEmpty(hold_result))
            {
                try
                {
                    var reg_hold3 = new Regex(reg_st, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    var mc = reg_hold3.Match(text);
                    while (mc.Success)
                    {
                        hold_result = mc.Groups[1].Value;
                        mc = mc.NextMatch();
                    }
                }
                catch (Exception er)
                {
                    _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), er.Message, 2);
                }
            }

            return hold_result;
        }
        /// <summary>
        /// Single pass with Singleline only, keeping group 1 of the last match, or "" when nothing
        /// matches.
        /// </summary>
        public static string reg_chu_kan2(string text, string reg_st, MainWindow _Form1)
        {
            string hold_result = "";
            try
            {
                var reg_hold = new Regex(reg_st, RegexOptions.IgnoreCase| RegexOptions.Singleline);
                var mc = reg_hold.Match(text);
                while (mc.Success)
                {
                    hold_result = mc.Groups[1].Value;
                    mc = mc.NextMatch();
                }
            }
            catch (Exception er)
            {
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), er.Message, 2);
            }
            return hold_result;
        }
    }

    public class web_down_class
    {
        /// <summary>
        /// Window used for all messages and for stop_flag; it is set once in the constructor.
        /// </summary>
        private MainWindow _Form1;
        public web_down_class(MainWindow Window)
        {
            this._Form1 = Window;
        }

        /// <summary>
        /// Its signature matches textbox_add(string, int), so it can be passed to Dispatcher.Invoke
        /// with the message and a code.
        /// </summary>
        private delegate void del_mes(string mes_del, int select); //デリゲート

        //コマンドライン引数として1つの値になるようにダブルクォートで囲む
        private static string QuoteArgument(string arg)
        {
            // Follows the Windows argument-parsing rules. Backslashes are only counted until a
            // different character arrives. Before a quote they are written doubled plus one,
            // otherwise they are written as they are. Trailing ones are doubled because the
            // closing quote follows them. For example a\"b becomes "a\\\"b" and C:\dir\ becomes
            // "C:\dir\\".
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private void OutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Runs on a worker thread for each line of aria2c stdout or stderr and forwards it
            // with code 7. When a stream closes, Data is null, and that null is forwarded as well.
            Console.WriteLine(outLine.Data);
            _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), outLine.Data, 7);
        }

        //*********************ファイルをダウンロードするサブルーチン*************************
        private void webdown(string url, string path)
        {
            // Downloads synchronously and always announces an aria2c failure first, even when
            // called for the shorter-path retry. A WebException is written only to the console, so
            // callers check whether the file exists to find out if it worked.
            WebClient wc = new WebClient();
            _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), "aria2c.exeでダウンロード失敗しました。WebClientでダウンロードします。経過表示は無いです。", 2);
            _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), url + "をダウンロードします", 2);
            try
            {
                wc.DownloadFile(url, path);
            }
            catch (WebException er)
            {
                Console.WriteLine(er.Message + er.StackTrace);
            }
            finally
            {
                if (wc != null)
                {
                    try
                    {
                        wc.Dispose();
                    }
                    catch (WebException er)
                    {
                        Console.WriteLine(er.Message + er.StackTrace);
                    }
                }
            }
        }

        //aria2.exeを使ってダウンロード
        public void aria2(string url, string hozon_path, string fileName)
        {
            // Any existing file at the target counts as already downloaded, which is why the code
            // below deletes partial files.
            if (File.Exists(hozon_path))
            {
                //ファイルが既にある場合はスルー
                Console.WriteLine($"{hozon_path}重複をスルーします。");
                return;
            }
            _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), url + "をダウンロードします。", 2);
            string Arguments = "";
            Process prr = null;
            
            try
            {
                //コマンド
                string arg_url = url.Replace("\"", "%22");
                Arguments = QuoteArgument(arg_url) + " -o " + QuoteArgument(hozon_path);
                prr = new Process();
                prr.StartInfo.FileName = "aria2c.exe";
                prr.StartInfo.Arguments = Arguments;
                // Redirection needs UseShellExecute false. If aria2c.exe cannot be found, Start
                // throws, the catch below logs it, and the WebClient fallback takes over.
                prr.StartInfo.UseShellExecute = false;
                prr.StartInfo.CreateNoWindow = true;
                prr.StartInfo.RedirectStandardOutput = true;
                prr.StartInfo.RedirectStandardError = true;
                prr.OutputDataReceived += new DataReceivedEventHandler(OutputHandler);
                prr.ErrorDataReceived += new DataReceivedEventHandler(OutputHandler);
                prr.Start();
                // Both pipes are read asynchronously so that a full stdout or stderr buffer does
                // not stall aria2c.
                prr.BeginErrorReadLine();
                prr.BeginOutputReadLine();
                while (!prr.HasExited)
                {
                    try
                    {
                        // The calling thread is blocked for the whole download, while output lines
                        // reach the window through Dispatcher.Invoke, which waits for the window's
                        // thread.
                        Thread.Sleep(1000);
                    }
                    catch (Exception)
                    {
                    }

                    // The loop checks stop_flag about once a second. When the flag is false the
                    // download process is killed, its partial file is deleted so that a later run
                    // does not skip it, and the method returns at once, so neither the WebClient
                    // fallback nor the lost.txt entry runs for a stopped download.
                    if (!_Form1.stop_flag)
                    {
                        // WaitForExit after Kill lets the process release the file before
                        // File.Delete runs.
                        prr.Kill();
                        //途中のファイルを残すと次回スルーされるので消す
                        prr.WaitForExit();
                        File.Delete(hozon_path);
                        return;
                    }
                }
                //aria2cが失敗したら途中のファイルを消してWebClientで落とし直す
                if (prr.ExitCode != 0)
                {
                    // File.Delete does not throw when the file is already missing, so a failure
                    // that wrote nothing is handled the same way.
                    File.Delete(hozon_path);
                }
            }
            catch (Exception er)
            {
                // Start failures and errors from File.Delete end up here and are only logged; the
                // file-existence checks below still run.
                Console.WriteLine(er.Message + er.StackTrace);
            }
            finally
            {
                // Disposal also runs on the stop path's early return.
                prr?.Dispose();
            }

            // The file's presence is the test of success. A nonzero aria2c exit code deletes the
            // partial file above, so if aria2c is missing, fails to start, fails or exits without
            // writing the file, the WebClient fallback runs.
            if (!File.Exists(hozon_path))
            {
                // aria2.exeが無ければ　WebClientでダウンロード
                webdown(url, hozon_path);
            }

            // The last retry writes to fileName in place of the full target path. A relative name
            // resolves against the current directory, e.g. "a.mp3" instead of
            // "D:\long\folders\a.mp3".
            if (!System.IO.File.Exists(hozon_path))
            {
                //他の原因で，ファイルがダウンロードされてない場合は　パスを短くしてダウンロード。
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), url + ":mp3かflacのダウンロードに失敗しました。", 2);
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), url + "パスが長すぎるのが原因かもしれないのでフォルダの外に落とし直します。", 2);
                hozon_path = fileName;
                webdown(url, hozon_path);
            }

            if (!System.IO.File.Exists(hozon_path))
            {
                try
                {
                    // lost.txt is relative to the current directory and gets one failed URL per
                    // line; a failed write is ignored.
                    System.IO.File.AppendAllText("lost.txt", url + System.Environment.NewLine);
                }
                catch (Exception)
                {
                    //ファイルコピーを行おうとしているフォルダにlost.txtがあるとだめっぽい
                }
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), url + ":mp3かflacのダウンロードに失敗しました。ログに書き出しました。管理人に報告してください。", 2);
            }
        }

        //aria2.exeを使ってダウンロード　旧
        public void aria(string url, string hozon_path, string th_su_st, string fileName)
        {
            // Older form of aria2 with the same skip, stop, delete and fallback flow, but it also
            // passes th_su_st after -x and logs the split count and command line. It does not
            // announce the URL in the window before starting aria2c.
            if (File.Exists(hozon_path))
            {
                //ファイルが既にある場合はスルー
                Console.WriteLine($"{hozon_path}重複をスルーします。");
                return;
            }
            string Arguments = "";
            Process prr = null;
            
            try
            {
                Console.WriteLine("分割数：" + th_su_st);
                //コマンド
                string arg_url = url.Replace("\"", "%22");
                // For example th_su_st "4" gives "url" -x4 -o "path", where -x is aria2c's limit
                // on connections per server.
                Arguments = QuoteArgument(arg_url) + " -x" + th_su_st + " -o " + QuoteArgument(hozon_path);
                Console.WriteLine("コマンド" + Arguments);
                prr = new Process();
                prr.StartInfo.FileName = "aria2c.exe";
                prr.StartInfo.Arguments = Arguments;
                prr.StartInfo.UseShellExecute = false;
                prr.StartInfo.CreateNoWindow = true;
                prr.StartInfo.RedirectStandardOutput = true;
                prr.StartInfo.RedirectStandardError = true;
                prr.OutputDataReceived += new DataReceivedEventHandler(OutputHandler);
                prr.ErrorDataReceived += new DataReceivedEventHandler(OutputHandler);
                prr.Start();
                prr.BeginErrorReadLine();
                prr.BeginOutputReadLine();
                while (!prr.HasExited)
                {
                    try
                    {
                        Thread.Sleep(1000);
                    }
                    catch (Exception)
                    {
                    }

                    // Same stop handling as in aria2: kill, wait, delete the partial file and
                    // return without any fallback.
                    if (!_Form1.stop_flag)
                    {
                        prr.Kill();
                        //途中のファイルを残すと次回スルーされるので消す
                        prr.WaitForExit();
                        File.Delete(hozon_path);
                        return;
                    }
                }
                //aria2cが失敗したら途中のファイルを消してWebClientで落とし直す
                if (prr.ExitCode != 0)
                {
                    File.Delete(hozon_path);
                }

            }
            catch (Exception er)
            {
                Console.WriteLine(er.Message + er.StackTrace);
            }
            finally
            {
                prr?.Dispose();
            }

            // From here on the fallbacks match aria2: WebClient at the same path, then at
            // fileName, then lost.txt.
            if (!System.IO.File.Exists(hozon_path))
            {
                // aria2.exeが無ければ　WebClientでダウンロード
                webdown(url, hozon_path);
            }

            if (!System.IO.File.Exists(hozon_path))
            {
                //他の原因で，ファイルがダウンロードされてない場合は　パスを短くしてダウンロード。
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), url + ":mp3かflacのダウンロードに失敗しました。", 2);
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), url + "パスが長すぎるのが原因かもしれないのでフォルダの外に落とし直します。", 2);
                hozon_path = fileName;
                webdown(url, hozon_path);
            }

            if (!System.IO.File.Exists(hozon_path))
            {
                try
                {
                    System.IO.File.AppendAllText("lost.txt", url + System.Environment.NewLine);
                }
                catch (Exception)
                {
                    //ファイルコピーを行おうとしているフォルダにlost.txtがあるとだめっぽい
                }
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), url + ":mp3かflacのダウンロードに失敗しました。ログに書き出しました。管理人に報告してください。", 2);
            }
        }
    }

    /// <summary>
    /// Fetches a page over HTTP and decodes it with an encoding chosen from the URL.
    /// </summary>
    class web_get_class
    {
        /// <summary>
        /// The default encoding is EUC-JP. The checks run in order, so when a URL matches more than
        /// one pattern, the last matching one wins. On any failure the error is reported and "" is
        /// returned.
        /// </summary>
        public static string web_get_kan(string url, MainWindow _Form1)
        {
            string web_text = "";
            WebClient web_syoki_kan = new WebClient();
            string chan_str = "EUC-JP";
            Stream st = null;
            // The patterns are regular expressions searched anywhere in the URL, including its
            // path and query, not only the host.
            if (Regex.IsMatch(url, "site-one.example", RegexOptions.IgnoreCase))
            {
                chan_str = "UTF-8";
            }
            if (Regex.IsMatch(url, "site-two.example", RegexOptions.IgnoreCase))
            {
                chan_str = "UTF-8";
            }
            if (Regex.IsMatch(url, "site-three.example", RegexOptions.IgnoreCase))
            {
                chan_str = "EUC-JP";
            }
            try
            {
                st = web_syoki_kan.OpenRead(url);
                //文字コードを指定して、StreamReaderを作成
                StreamReader sr = new StreamReader(st, Encoding.GetEncoding(chan_str));

                //読み取り
                web_text = sr.ReadToEnd();
                // Disposal here and again in finally is harmless, because closing or disposing
                // twice has no further effect.
                web_syoki_kan.Dispose();
                sr.Close();//閉じる
                st.Close();
            }
            catch (WebException er)
            {
                // HTTP error statuses and connection failures arrive as WebException and are
                // reported with the URL; any other error is reported with its stack trace.
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), url + ":エラー：" + er.Message, 2);
            }
            catch (Exception er)
            {
                _Form1.Dispatcher.Invoke(new del_mes(_Form1.textbox_add), er.Message + er.StackTrace, 2);
            }
            finally
            {
                //エラーの時も閉じる
                st?.Close();
                // Runs on both the success and the error path, so the client is released whether
                // or not the read worked.
                web_syoki_kan.Dispose();
            }

            return web_text;
        }
    }
}
