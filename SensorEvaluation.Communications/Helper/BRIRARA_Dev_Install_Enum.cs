namespace SensorEvaluation.Communications.Helper
{
    /// <summary>
    /// Enumeration containing Return Codes for BRIRARA_Dev_Install.
    /// </summary>
    public enum BRIRARA_Dev_Install_Enum
    {
        /// <summary>
        /// BRIRARA Device and Driver not found.
        /// </summary>
        BRIRARA_INSTALL_DEV_NOT_FOUND = 0,

        /// <summary>
        /// BRIRARA Device installed,but device/driver not applicable for VCom.
        /// </summary>
        BRIRARA_INSTALL_NOT_APPLICABLE = 1,

        /// <summary>
        /// BRIRARA BRIRARA Device installed,but Virtual com port might not be working.
        /// </summary>
        BRIRARA_INSTALL_REQ = 2,
    }
}
