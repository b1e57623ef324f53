/*
 * Settings dialog for the downloader: the parameterless constructor loads the eight appSettings
 * values into checkboxes and text boxes, and closing the window writes them back to the running
 * exe's config file. Booleans are stored as text through bool_to_text. The refreshed section is
 * what MainWindow reads on its next start. The folder button fills the save-folder box from a
 * folder picker.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Forms;

namespace WpfApp5
{
    /// <summary>
    /// Window1.xaml の相互作用ロジック
    /// </summary>
    public partial class Window1 : Window
    {
        private MainWindow _Form1;
        public Window1(MainWindow Window)
        {
            this._Form1 = Window;
        }
        public Window1()
        {
            InitializeComponent();
            // Hooked to Closed, so closing by any means, the title-bar button included, saves the
            // settings.
            this.Closed += new System.EventHandler(formClosing);
            // Runs after InitializeComponent because it fills the named controls.
            read_config_file();
        }

        private void formClosing(object sender, System.EventArgs e)
        {
            save_config_file();
        }

        private void Button_Click_folder_setting(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            //フォルダを選択するダイアログを表示する
            fbd.Description = "保存フォルダを選択してください。";
            // A trailing backslash is added so MainWindow can append the title folder directly; if
            // the picked path doesn't exist, the box keeps its old text.
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                //OKボタンがクリックされたとき、選択されたディレクトリを表示する
                if (System.IO.Directory.Exists(fbd.SelectedPath))
                {
                    //フォルダが存在する場合だけ開く。
                    textbox_down_folder.Text = fbd.SelectedPath + "\\";
                }
            }
        }

        void save_config_file()
        {
            // The settings are saved only when the running exe's config file exists, the same file
            // that OpenExeConfiguration writes, whatever the working directory.
            if (System.IO.File.Exists(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
            {
                try
                {
                    // Settings[key] returns null for a key absent from the file, so a missing key
                    // throws before Save and ends up in the message box with nothing written.
                    var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    var appSettings = config.AppSettings;
                    // Stored as "1" or "0" via to_st, the form that to_bool reads back.
                    appSettings.Settings["分割"].Value = bool_to_text.to_st((bool)check_bunkatsu.IsChecked);
                    appSettings.Settings["タイトル名のカッコの英文を除去"].Value = bool_to_text.to_st((bool)check_eibun_del.IsChecked);
                    appSettings.Settings["ログ"].Value = bool_to_text.to_st((bool)check_log.IsChecked);
                    appSettings.Settings["スレッド"].Value = bool_to_text.to_st((bool)check_th.IsChecked);
                    appSettings.Settings["フォルダが存在する場合はスルー"].Value = bool_to_text.to_st((bool)check_folder.IsChecked);
                    appSettings.Settings["保存フォルダ"].Value = textbox_down_folder.Text;
                    appSettings.Settings["スレッド数"].Value = textbox_th_su.Text;
                    appSettings.Settings["分割数"].Value = textbox_bunkatsu_su.Text;
                    // Modified mode writes only the entries that changed.
                    config.Save(ConfigurationSaveMode.Modified);
                    // Drops the cached appSettings so that ConfigurationManager.AppSettings in the
                    // next start returns the saved values instead of those loaded earlier.
                    ConfigurationManager.RefreshSection("appSettings");
                }
                catch (Exception er)
                {
                    System.Windows.MessageBox.Show("config書き込みでエラー：" + er.Message);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("exe.Configが無いです。");
            }
        }

        void read_config_file()
        {
            if (System.IO.File.Exists(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
            {
                try
                {
                    // Reads the cached values, which include earlier saves because of
                    // RefreshSection.
                    var appSettings = ConfigurationManager.AppSettings;
                    string[] all_tou = { };
                    // GetValues returns null for a missing key, so all_tou[0] throws; controls set
                    // before that keep their new values and the later ones keep their defaults.
                    all_tou = appSettings.GetValues("タイトル名のカッコの英文を除去");
                    check_eibun_del.IsChecked = bool_to_text.to_bool(all_tou[0]);
                    all_tou = appSettings.GetValues("保存フォルダ");
                    textbox_down_folder.Text = all_tou[0];
                    all_tou = appSettings.GetValues("分割数");
                    textbox_bunkatsu_su.Text =  all_tou[0];
                    all_tou = appSettings.GetValues("スレッド数");
                    textbox_th_su.Text = all_tou[0];
                    all_tou = appSettings.GetValues("フォルダが存在する場合はスルー");
                    check_folder.IsChecked = bool_to_text.to_bool(all_tou[0]);
                    all_tou = appSettings.GetValues("ログ");
                    check_log.IsChecked =  bool_to_text.to_bool(all_tou[0]);
                    all_tou = appSettings.GetValues("スレッド");
                    check_th.IsChecked = bool_to_text.to_bool(all_tou[0]);
                    all_tou = appSettings.GetValues("分割");
                    check_bunkatsu.IsChecked = bool_to_text.to_bool(all_tou[0]);
                }
                catch (Exception er)
                {
                    System.Windows.MessageBox.Show("config書き込みでエラー：" + er.Message);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("exe.Configが無いです。");
            }
        }

        private void check_jake_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
