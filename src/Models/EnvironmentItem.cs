/*
 * One environment variable: plain Value, or base64 EncryptedValue when Value is blank.
 */
namespace Qrs.App.Qrs.Cli.Models
{
    public class EnvironmentItem
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string EncryptedValue { get; set; }
    }

}
