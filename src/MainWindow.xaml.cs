using System;
using System.Windows;

namespace WpfApp5
{
    public delegate void del_mes(string mes_del, int select); //デリゲート

    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public bool stop_flag = true; //falseになったら止める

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
        }
    }
}
