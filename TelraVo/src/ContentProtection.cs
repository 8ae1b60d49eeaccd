/*
 * Result codes of a protection attempt: success or composition disabled.
 */
namespace TelraVo
{
    public class ContentProtection
    {
        public enum ProtectResult
        {
            Succeeded = 0,

            DwmCompositionDisabled = 1
        }
    }
}
