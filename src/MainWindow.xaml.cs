/*
 * Downloads the mp3 and flac files linked from each page in a URL list. The start button reads the
 * settings, then a background task fetches each page, names a folder after its title and passes
 * every audio link to one shared web_down_class, a few links at a time. Workers reach the log box
 * only via Dispatcher.Invoke on textbox_add. The stop button clears the shared stop_flag, which is
 * checked before each page and each file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace WpfApp5
{
    public delegate void del_mes(string mes_del, int select); //デリゲート

    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the UI thread and read by worker threads; true means keep going, so each start
        /// resets it before launching work.
        /// </summary>
        public bool stop_flag = true; //falseになったら止める
        private bool log_flag = false; //ログ

        public MainWindow()
        {
            InitializeComponent();
        }

        //メッセージを1行ウィンドウに追加する
        public void textbox_add(string mes_del, int select)
        {
            //aria2cの出力が閉じるとnullが来る
            if (mes_del == null)
            {
                return;
            }
            textbox_log.AppendText(mes_del + Environment.NewLine);
            textbox_log.ScrollToEnd();
            if (log_flag)
            {
                try
                {
                    // log.txt is resolved against the current working directory and appended once
                    // per message, so it keeps growing across runs.
                    File.AppendAllText("log.txt", mes_del + Environment.NewLine);
                }
                catch (Exception)
                {
                    //log.txtが開けない時は書かない
                }
            }
        }

        //*********************開始ボタン*************************
        private void Button_Click_start(object sender, RoutedEventArgs e)
        {
            stop_flag = true;
            //設定は開始のたびに読む
            var appSettings = ConfigurationManager.AppSettings;
            log_flag = bool_to_text.to_bool(appSettings["ログ"]);
            bool bunkatsu = bool_to_text.to_bool(appSettings["分割"]);
            bool eibun_del = bool_to_text.to_bool(appSettings["タイトル名のカッコの英文を除去"]);
            bool folder_suru = bool_to_text.to_bool(appSettings["フォルダが存在する場合はスルー"]);
            string hozon_folder = appSettings["保存フォルダ"];
            string bunkatsu_su = appSettings["分割数"];
            int th_su = 1;
            if (bool_to_text.to_bool(appSettings["スレッド"]))
            {
                // With the thread setting off th_su stays 1; a failed parse leaves 0 and a
                // negative stays negative, and Math.Max turns either into 1, e.g. "-3" gives one
                // download at a time.
                int.TryParse(appSettings["スレッド数"], out th_su);
            }
            //同時にダウンロードするファイルの数（数字でなければ1）
            var down_options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(th_su, 1) };
            //1行に1つのURL（空行と空白は飛ばす）
            string[] url_list = textbox_url.Text.Split(new[] { '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            //ヘルパーはDispatcher.Invokeで書き込むので別スレッドで動かす
            Task.Run(() =>
            {
                var web_down = new web_down_class(this);
                foreach (string url in url_list)
                {
                    if (!stop_flag)
                    {
                        break;
                    }
                    try
                    {
                        string page = web_get_class.web_get_kan(url, this);
                        string title = reg_chu_class.reg_chu_kan(page, "<title>(.*?)</title>", this);
                        if (eibun_del)
                        {
                            //カッコの中が英文（ASCII）だけなら除去
                            title = Regex.Replace(title, @"\([\x00-\x7F-[()]]*\)|（[\x00-\x7F]*）", "");
                        }
                        // hozon_folder has to end with a backslash, which the settings dialog
                        // adds; e.g. "D:\Music\" with title "Album" gives "D:\Music\Album\".
                        string folder = hozon_folder + kinshi_class.kinshi_kansu(title) + "\\";
                        if (folder_suru && Directory.Exists(folder))
                        {
                            Dispatcher.Invoke(new del_mes(textbox_add), folder + "は既にあるのでスルーします。", 2);
                            continue;
                        }
                        Directory.CreateDirectory(folder);

                        // Group 1 captures href values ending in .mp3 or .flac, quoted or bare,
                        // e.g. href="disc1/01.mp3" yields disc1/01.mp3.
                        List<string> link_list = reg_chu_class.reg_chu_dup_Array(page, @"href\s*=\s*[""']?([^""'\s>]+\.(?:mp3|flac))[""'\s>]", this);
                        // ForEach returns only after every started download finishes, so the next
                        // page waits for this one.
                        Parallel.ForEach(link_list, down_options, link =>
                        {
                            //停止後は新しいファイルを始めない
                            if (!stop_flag)
                            {
                                return;
                            }
                            Uri file_uri = new Uri(new Uri(url), link);
                            // Only the last path segment names the file, unescaped then cleaned,
                            // e.g. My%20Song.mp3 becomes My Song.mp3.
                            string fileName = kinshi_class.kinshi_kansu(Uri.UnescapeDataString(file_uri.Segments.Last()));
                            if (bunkatsu)
                            {
                                web_down.aria(file_uri.AbsoluteUri, folder + fileName, bunkatsu_su, fileName);
                            }
                            else
                            {
                                web_down.aria2(file_uri.AbsoluteUri, folder + fileName, fileName);
                            }
                        });
                    }
                    catch (Exception er)
                    {
                        // Any failure for one page, including an AggregateException that wraps
                        // download errors from Parallel.ForEach, is logged, and the loop moves on
                        // to the next URL.
                        Dispatcher.Invoke(new del_mes(textbox_add), url + ":エラー：" + er.Message, 2);
                    }
                }
                // Shown once the loop ends, whether every URL ran or the stop flag broke out
                // early.
                Dispatcher.Invoke(new del_mes(textbox_add), "処理が終了しました。", 2);
            });
        }

        //*********************停止ボタン*************************
        private void Button_Click_stop(object sender, RoutedEventArgs e)
        {
            //web_down_classが実行中のaria2cを止める
            stop_flag = false;
        }

        //*********************設定ボタン*************************
        private void Button_Click_setting(object sender, RoutedEventArgs e)
        {
            //閉じる時にWindow1が設定を保存する。次の開始から使われる
            Window1 setting_window = new Window1();
            setting_window.Owner = this;
            setting_window.ShowDialog();
        }
    }
}
