/*
 * A TextBox subclass that adds a string EmptyPrompt dependency property and gives it a local value
 * at construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuadeDex.SignUp
{
    public partial class SignUpTextBox : TextBox
    {

        public static readonly DependencyProperty EmptyPromptProperty =
            DependencyProperty.Register("EmptyPrompt", typeof(string), typeof(SignUpTextBox), new PropertyMetadata("hahahf"));

        public string EmptyPrompt
        {
            get { return (string)GetValue(EmptyPromptProperty); }
            set { SetValue(EmptyPromptProperty, value); }
        }

        public SignUpTextBox()
        {
            InitializeComponent();
            // This local value takes precedence over the registered default and over style
            // setters, so only a later direct assignment changes the prompt.
            this.EmptyPrompt = "hahah";
        }
    }
}
