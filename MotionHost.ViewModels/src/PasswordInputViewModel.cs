/*
 * Bindable state for the password entry content shown by PasswordPrompt: the typed text, whether
 * input is allowed, and a wrong-password flag. Setters notify only on real changes, and the text
 * is compared ordinally.
 */
using MotionHost.Core;

namespace MotionHost.ViewModels;

public class PasswordInputViewModel : ViewModelBase
{
    public string Password
    {
        get => _password;
        set
        {
            if (string.Equals(_password, value, StringComparison.Ordinal))
            {
                return;
            }

            _password = value;
            OnPropertyChanged();
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value)
            {
                return;
            }

            _isEnabled = value;
            OnPropertyChanged();
        }
    }

    public bool IsWrongPassword
    {
        get => _isWrongPassword;
        set
        {
            if (_isWrongPassword == value)
            {
                return;
            }

            _isWrongPassword = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Defaults: empty text rather than null, input enabled, flag cleared.
    /// </summary>
    private string _password = "";
    private bool _isEnabled = true;
    private bool _isWrongPassword;
}
