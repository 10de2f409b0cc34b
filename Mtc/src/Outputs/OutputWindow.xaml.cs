/*
 * A WPF window used as an output sink. Every public member runs its work through
 * Dispatcher.Invoke, so it can be called from any thread. One button switches between Cancel mode,
 * set by SetCancellationAction, and Close mode, set by AllowClose. Until closing is allowed, a
 * close attempt is refused and triggers the cancellation action instead. Buffered lines are held
 * until FlushBuffer writes them as one block.
 */
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Mtc.Outputs
{
    public partial class OutputWindow : Window, IOutput
    {
        private StringBuilder _buffer;
        private Action _cancellationAction;
        private Action _closeAction;
        /// <summary>
        /// Starts false, so the window refuses to close until AllowClose or Close(Action) is
        /// called.
        /// </summary>
        private bool _canClose;

        public OutputWindow()
        {
            InitializeComponent();
        }

        public void SetTitle(string title)
        {
            Dispatcher.Invoke(() => Title = "mtc " + title);
        }

        public void SetCancellationAction(Action cancellationAction)
        {
            Dispatcher.Invoke(() =>
            {
                _cancellationAction = cancellationAction;
                _canClose = false;
                ActionButton.Content = "Cancel";
                // A null action leaves the button disabled.
                ActionButton.IsEnabled = cancellationAction != null;
            });
        }

        public void AllowClose()
        {
            AllowClose(null);
        }

        public void AllowClose(Action closeAction)
        {
            Dispatcher.Invoke(() =>
            {
                _closeAction = closeAction;
                // The cancellation action is dropped, so later close attempts simply close the
                // window.
                _cancellationAction = null;
                _canClose = true;
                ActionButton.Content = "Close";
                ActionButton.IsEnabled = true;
            });
        }

        public void Close(Action closeAction)
        {
            Dispatcher.Invoke(() =>
            {
                _closeAction = closeAction;
                _canClose = true;
                // _canClose is set before Close, so OnClosing lets the close through and runs
                // closeAction.
                Close();
            });
        }

        public void WriteLine(string entry)
        {
            Dispatcher.Invoke(() =>
            {
                if (_buffer != null)
                {
                    _buffer.AppendLine(entry);
                    return;
                }

                // The first real line replaces the placeholder text.
                if (OutputTextBox.Text == "Initializing...")
                {
                    OutputTextBox.Text = string.Empty;
                }

                OutputTextBox.AppendText(entry + Environment.NewLine);
                OutputTextBox.ScrollToEnd();
            });
        }

        public void StartBuffer()
        {
            Dispatcher.Invoke(() => _buffer ??= new StringBuilder());
        }

        public void FlushBuffer()
        {
            Dispatcher.Invoke(() =>
            {
                var text = _buffer?.ToString();
                _buffer = null;
                if (text != null)
                {
                    // The buffer is already null, so this nested call appends to the text box; on
                    // the UI thread, Invoke runs inline. TrimEnd removes the final line break that
                    // AppendLine added.
                    WriteLine(text.TrimEnd());
                }
            });
        }

        public void SetConsoleMode(bool consoleMode)
        {
            Dispatcher.Invoke(() => OutputTextBox.FontFamily = consoleMode ? new FontFamily("Consolas") : SystemFonts.MessageFontFamily);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_canClose)
            {
                // The close is refused and cancellation is requested, but the window stays open
                // until closing is allowed.
                e.Cancel = true;
                _cancellationAction?.Invoke();
            }
            else
            {
                _closeAction?.Invoke();
                // The close action is cleared so it runs at most once.
                _closeAction = null;
            }

            base.OnClosing(e);
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_canClose)
            {
                Close();
            }
            else
            {
                // The button is disabled so cancellation is not asked for twice.
                // SetCancellationAction or AllowClose enables it again.
                ActionButton.IsEnabled = false;
                _cancellationAction?.Invoke();
            }
        }
    }
}
