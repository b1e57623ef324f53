/*
 * Converts between bool values and the strings "1" and "0", in both directions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using HtmlAgilityPack;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace WpfApp5
{
    public class bool_to_text
    {
        public static bool to_bool(String text)
        {
            // Any text other than "1" yields false, including null, "true" or " 1".
            bool e = false;
            if (text == "1") { e = true; }
            if (text == "0") { e = false; }
            return e;
        }
        public static string to_st(bool text)
        {
            // The empty default is always replaced, since the argument is either true or false.
            string e = "";
            if (text == true) { e = "1"; }
            if (text == false) { e = "0"; }
            return e;
        }
    }
}
