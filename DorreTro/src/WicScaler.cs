/*
 * Holds a native scaler that the constructor creates and InternalDispose releases.
 */
namespace DorreTro
{
    public partial class WicScaler
    {
        public unsafe WicScaler()
        {
            this.m_pScaler = CJallelixNativeWicScaler.Create();
        }
        private unsafe void InternalDispose()
        {
            if (this.m_pScaler != null)
            {
                CJallelixNativeWicScaler.Release(this.m_pScaler);
                // Clearing the pointer keeps a repeated dispose from releasing the scaler twice.
                this.m_pScaler = null;
            }
        }
    }
}
