/*
 * Declares the device-manager contract: three Open overloads, Delete, and environment-id lookups
 * by pc id or latest record.
 */
namespace TelraVo
{
    public enum CDMOpenMode
    {
        /// <summary>
        /// Load is the only open mode declared.
        /// </summary>
        Load
    }

    public interface IConnectedDeviceManager
    {
        bool Open(CDMOpenMode mode, object connection);

        bool Open(CDMOpenMode mode);

        bool Open();

        void Delete();

        string GetEnvIdFromPcId(string pcid);

        string GetLatestEnvId(out string deviceNam);
    }
}
