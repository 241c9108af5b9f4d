/*
 * Shows text taken from one input string in three boxes: prompt, negative and environment. It uses
 * five marker presets held in a SaveTagSeparator. AutoCheck stores the string and the presets,
 * labels the five buttons, then tries presets 1, 2 and 3 in turn until one finds its prompt
 * section. Each button later reruns its own preset on the same stored string. Every ButtonNCheck
 * writes the option label, clears the boxes and extracts through SetSubstringParameter, so the
 * boxes and label show the last preset tried.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO.MemoryMappedFiles;
using ImageProcessor.Imaging.Formats;
using ImageProcessor;

namespace PNGAnalyzer
{
    /// <summary>
    /// AnalyzeWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class AnalyzeWindow : Window
    {
        public AnalyzeWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Text handed to AutoCheck, kept so the buttons can rerun extraction on it; it is empty
        /// until AutoCheck runs.
        /// </summary>
        private string orgPrompt = string.Empty;

        /// <summary>
        /// Marker presets from the last AutoCheck call, read by every ButtonNCheck; null before
        /// that call.
        /// </summary>
        private SaveTagSeparator parameter;

        private void SetCaption(SaveTagSeparator st)
        {
            // An empty caption shows "-" on its button, and SetOption reports such a preset as
            // "Option: none".
            Button1.Content = st.button1_Caption != "" ? st.button1_Caption : "-";
            Button2.Content = st.button2_Caption != "" ? st.button2_Caption : "-";
            Button3.Content = st.button3_Caption != "" ? st.button3_Caption : "-";
            Button4.Content = st.button4_Caption != "" ? st.button4_Caption : "-";
            Button5.Content = st.button5_Caption != "" ? st.button5_Caption : "-";
        }

        /// <summary>
        /// Returns the offset just past the first case-insensitive match of defText in buf plus one
        /// separator byte, or -1. Example: "abc" matched at 10 gives 14. An empty defText never
        /// matches.
        /// </summary>
        private int CheckParameter(byte[] buf, string defText)
        {
            int rc = -1;
            string text = defText.ToLower();
            char[] chText = text.ToCharArray();

            // The loop stops once fewer bytes remain than the search text has, so a buf shorter
            // than defText returns -1 without reading past its end.
            for (int i = 0; i + text.Length <= buf.Length; i++)
            {
                int j = 0;

                for (j = 0; j < text.Length; j++)
                {
                    // Each byte is cast straight to a char, mapping 0–255 onto U+0000–U+00FF, so
                    // only single-byte text such as ASCII can match. Lowering both sides makes
                    // "PARAMETERS" match "parameters".
                    char ch = Char.ToLower((char)buf[i + j]);
                    if (ch != chText[j])
                    {
                        break;
                    }
                }

                // j reaches text.Length only when the inner loop ran without a break, that is,
                // when every character matched.
                if (text.Length > 0 && j >= text.Length)
                {
                    // 見つかった
                    rc = (i + text.Length+ 1);
                    break;
                }
            }

            return rc;
        }

        /// <summary>
        /// Puts the text between pStart and pEnd into tb. With disp true the start marker itself is
        /// kept in the output. pEnd is searched from the section's start on, so an end marker right
        /// at the start, or none, returns false and leaves tb unchanged.
        /// </summary>
        private bool SetSubstringParameter(string buf, string pStart, string pEnd, TextBox tb, bool disp)
        {
            // Only the first start marker counts. An empty pStart matches at 0, so the section
            // starts at the beginning of buf.
            int n1 = buf.IndexOf(pStart,StringComparison.OrdinalIgnoreCase);
            if(n1<0)
            {
                return false;
            }
            int n2 = n1;
            if (!disp)
            {
                n2 += pStart.Length;
            }
            // The end search starts at n2, so an end marker that sits before the start marker is
            // skipped. An empty pEnd is found at n2 itself and so fails the next test.
            int n3 = buf.IndexOf(pEnd, n2, StringComparison.OrdinalIgnoreCase);
            if (n3<=n2)
            {
                return false;
            }

            // Example: buf "Prompt: cat\nrest", pStart "Prompt: " and pEnd "\n" give n1 = 0, n2 =
            // 8 and n3 = 11, so tb gets "cat". With disp true, n2 stays 0 and tb gets "Prompt:
            // cat".
            tb.Text = buf.Substring(n2, (n3 - n2));

            return true;

        }
        private bool Button1Check(string buf)
        {
            bool rc = false;

            // The label is set before extraction, so it names this preset even when its prompt is
            // not found.
            SetOption(parameter.button1_Env, parameter.button1_Parameter, parameter.button1_Negative, parameter.button1_Caption);
            // All three boxes are cleared first because SetSubstringParameter leaves a box
            // untouched when its section is missing. Without this, text from an earlier preset
            // would stay in the result.
            this.TextBoxNegative.Text = this.TextBoxEnv.Text = this.TextBoxPrompt.Text = string.Empty;

            // Only the prompt decides the result. The negative and environment sections below are
            // optional, and their failures are ignored.
            rc = SetSubstringParameter(buf, parameter.button1_Parameter, parameter.button1_ParameterEnd, TextBoxPrompt,false);
            if (!rc)
            {
                return false;
            }
            SetSubstringParameter(buf, parameter.button1_Negative,parameter.button1_NegativeEnd,TextBoxNegative,false);
            // button1_EnvDisp decides whether the environment start marker stays in the shown
            // text.
            SetSubstringParameter(buf, parameter.button1_Env,parameter.button1_EnvEnd,TextBoxEnv, parameter.button1_EnvDisp);

            return rc;
        }
        /// <summary>
        /// Buttons 2 to 5 follow the same steps as Button1Check, each with its own buttonN_ fields.
        /// </summary>
        private bool Button2Check(string buf)
        {
            bool rc = false;
            SetOption(parameter.button2_Env, parameter.button2_Parameter, parameter.button2_Negative, parameter.button2_Caption);
            this.TextBoxNegative.Text = this.TextBoxEnv.Text = this.TextBoxPrompt.Text = string.Empty;
            rc = SetSubstringParameter(buf, parameter.button2_Parameter, parameter.button2_ParameterEnd, TextBoxPrompt, false);
            if (!rc)
            {
                return false;
            }
            SetSubstringParameter(buf, parameter.button2_Negative, parameter.button2_NegativeEnd, TextBoxNegative, false);
            SetSubstringParameter(buf, parameter.button2_Env, parameter.button2_EnvEnd, TextBoxEnv, parameter.button2_EnvDisp);
            return rc;
        }
        private bool Button3Check(string buf)
        {
            bool rc = false;
            SetOption(parameter.button3_Env, parameter.button3_Parameter, parameter.button3_Negative, parameter.button3_Caption);
            this.TextBoxNegative.Text = this.TextBoxEnv.Text = this.TextBoxPrompt.Text = string.Empty;
            rc = SetSubstringParameter(buf, parameter.button3_Parameter, parameter.button3_ParameterEnd, TextBoxPrompt, false);
            if (!rc)
            {
                return false;
            }
            SetSubstringParameter(buf, parameter.button3_Negative, parameter.button3_NegativeEnd, TextBoxNegative, false);
            SetSubstringParameter(buf, parameter.button3_Env, parameter.button3_EnvEnd, TextBoxEnv, parameter.button3_EnvDisp);
            return rc;
        }
        private bool Button4Check(string buf)
        {
            bool rc = false;
            SetOption(parameter.button4_Env, parameter.button4_Parameter, parameter.button4_Negative, parameter.button4_Caption);
            this.TextBoxNegative.Text = this.TextBoxEnv.Text = this.TextBoxPrompt.Text = string.Empty;
            rc = SetSubstringParameter(buf, parameter.button4_Parameter, parameter.button4_ParameterEnd, TextBoxPrompt, false);
            if (!rc)
            {
                return false;
            }
            SetSubstringParameter(buf, parameter.button4_Negative, parameter.button4_NegativeEnd, TextBoxNegative, false);
            SetSubstringParameter(buf, parameter.button4_Env, parameter.button4_EnvEnd, TextBoxEnv, parameter.button4_EnvDisp);
            return rc;
        }
        private bool Button5Check(string buf)
        {
            bool rc = false;
            SetOption(parameter.button5_Env, parameter.button5_Parameter, parameter.button5_Negative, parameter.button5_Caption);
            this.TextBoxNegative.Text = this.TextBoxEnv.Text = this.TextBoxPrompt.Text = string.Empty;
            rc = SetSubstringParameter(buf, parameter.button5_Parameter, parameter.button5_ParameterEnd, TextBoxPrompt, false);
            if (!rc)
            {
                return false;
            }
            SetSubstringParameter(buf, parameter.button5_Negative, parameter.button5_NegativeEnd, TextBoxNegative, false);
            SetSubstringParameter(buf, parameter.button5_Env, parameter.button5_EnvEnd, TextBoxEnv, parameter.button5_EnvDisp);
            return rc;
        }
        /// <summary>
        /// Tries presets 1, 2 and 3 only, in that order, and stops at the first whose prompt
        /// section is found; presets 4 and 5 run only from their buttons. If all three miss, the
        /// boxes stay empty after Button3Check and the label is overwritten with "AutoCheck:
        /// false".
        /// </summary>
        public bool AutoCheck(string prompt,SaveTagSeparator st)
        {
            // The text, presets and captions are stored before the empty check, so the buttons
            // have presets to use even when prompt is empty.
            orgPrompt = prompt;

            parameter = st;
            SetCaption(st);

            if (prompt.Length <= 0)
            {
                return false;
            }
            if(Button1Check(orgPrompt)) {
                return true;
            }
            if (Button2Check(orgPrompt)) {
                return true;
            }
            if (Button3Check(orgPrompt)) {
                return true;
            }

            LabelOption.Content = "AutoCheck: false";
            return true;
        }
        /// <summary>
        /// Example: env "Steps:", prompt "Prompt:", ng "Negative:" and cap "A" give "Option:
        /// -e:[Steps:] -p:[Prompt:] -n:[Negative:] (A)".
        /// </summary>
        private void SetOption(string env, string prompt,string ng,string cap)
        {
            if(cap=="")
            {
                LabelOption.Content = "Option: none";
                return;
            }
            var optionText = "Option: -e:[" + env + "] -p:[" + prompt + "] -n:[" + ng + "] (" + cap + ")";
            // Newlines inside markers are shown as the two characters \n, so the label stays on
            // one line.
            LabelOption.Content = optionText.Replace("\n","\\n");
        }
        /// <summary>
        /// Each button reruns extraction with its preset, then adds the result to the label that
        /// SetOption has just set. parameter is null until AutoCheck has run, so a click before
        /// that throws.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            bool rc = Button1Check(orgPrompt);
            LabelOption.Content += rc ? "(true)" : "(false)";
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            bool rc = Button2Check(orgPrompt);
            LabelOption.Content += rc ? "(true)" : "(false)";
        }

        private void Button3_Click(object sender, RoutedEventArgs e)
        {
            bool rc = Button3Check(orgPrompt);
            LabelOption.Content += rc ? "(true)" : "(false)";
        }
        private void Button4_Click(object sender, RoutedEventArgs e)
        {
            bool rc = Button4Check(orgPrompt);
            LabelOption.Content += rc ? "(true)" : "(false)";

        }

        private void Button5_Click(object sender, RoutedEventArgs e)
        {
            bool rc = Button5Check(orgPrompt);
            LabelOption.Content += rc ? "(true)" : "(false)";
        }

        /// <summary>
        /// Uses the Windows Forms clipboard, which needs the STA thread that Main sets up. SetText
        /// throws on an empty string, so an empty box is not copied.
        /// </summary>
        private void CopyClipBoard(string text)
        {
            if (text == string.Empty)
            {
                return;
            }
            System.Windows.Forms.Clipboard.SetText(text);
        }
        private void ButtonCopyEnv_Click(object sender, RoutedEventArgs e)
        {
            CopyClipBoard(TextBoxEnv.Text);
        }

        private void ButtonCopyPromt_Click(object sender, RoutedEventArgs e)
        {
            CopyClipBoard(TextBoxPrompt.Text);
        }

        private void ButtonCopynegative_Click(object sender, RoutedEventArgs e)
        {
            CopyClipBoard(TextBoxNegative.Text);

        }
    }
}
