/*
 * xUnit tests for the helpers that need no WPF: to_bool and to_st convert between bool and the
 * "1"/"0" text kept in the config, and kinshi_kansu makes a string usable as a file or folder
 * name.
 */
using WpfApp5;
using Xunit;

namespace WpfApp5.Tests
{
    // WPFを読み込まない部分だけ（MonoにはPresentationFrameworkが無い）
    public class helper_tests
    {
        [Fact]
        public void to_bool_は1だけをtrueにする()
        {
            Assert.True(bool_to_text.to_bool("1"));
            Assert.False(bool_to_text.to_bool("0"));
            // Only the exact text "1" counts, so "true" typed into the config reads as false.
            Assert.False(bool_to_text.to_bool("true"));
        }

        [Fact]
        public void to_st_は1か0を返す()
        {
            Assert.Equal("1", bool_to_text.to_st(true));
            Assert.Equal("0", bool_to_text.to_st(false));
        }

        [Fact]
        public void kinshi_kansu_は禁止記号を除く()
        {
            Assert.Equal("abcdefghij", kinshi_class.kinshi_kansu("a\\b/c:d*e?f\"g<h>i|j"));
        }

        [Fact]
        public void kinshi_kansu_はHTMLの文字参照を戻してから除く()
        {
            // &lt;&gt; decodes to <> and is then stripped, which works only if decoding comes
            // first, while &amp; is kept as &.
            Assert.Equal("Bach & Sons", kinshi_class.kinshi_kansu("Bach &amp; Sons&lt;&gt;"));
        }

        [Fact]
        public void kinshi_kansu_は改行とタブを除く()
        {
            Assert.Equal("AB", kinshi_class.kinshi_kansu("A\nB"));
            Assert.Equal("AB", kinshi_class.kinshi_kansu("A\rB"));
            Assert.Equal("AB", kinshi_class.kinshi_kansu("A\r\nB"));
            Assert.Equal("AB", kinshi_class.kinshi_kansu("A\tB"));
        }
    }
}
