/*
 * Checks that an activation code decodes to a non-empty MAC address, for use as a WPF validation
 * rule, and records the result in the shared static flag
 * InputActivationCodePageViewModel.IsValidActivationCode so the page view model can read it later.
 */
using System.Windows.Controls;
using System.Windows;
using QuadeDex.Command;
using QuadeDex.Utilities;
using AlnoRexCloud;
using AlnoRexCloud.Command;
using ConfigData;
using AlnoRexCloud.Utilities;
using AlnoRexCloud.WebRequest;
using AlnoRexCloud.Data;

namespace QuadeDex.LordaRex.ViewModel
{
    public class ActivationCodeValidRule : ValidationRule
    { 
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string mac = string.Empty;
            // A null value or any decoding exception is swallowed here, leaving mac empty, so the
            // code is reported invalid.
            try
            {
                mac = AlnoRexHelper.DecodeActivationCode(value.ToString()).MacAddress;
            }
            catch
            {
            }
         
            if (string.IsNullOrEmpty(mac))
            {
                InputActivationCodePageViewModel.IsValidActivationCode = false;
                return new ValidationResult(false, StringResource.GetString("Activation_Prompt_ActivationCode_Error_Title"));
            }

            InputActivationCodePageViewModel.IsValidActivationCode = true;

            return new ValidationResult(true, null);
        }
    }
}
