namespace SensorEvaluation.Communications.Helper
{
    /// <summary>
    /// Defines UsbEventType.
    /// </summary>
    public enum UsbEventType
    {
        /// <summary>
        /// this is an usb insertion.
        /// </summary>
        USB_Insertion,

        /// <summary>
        /// this is an usb removal.
        /// </summary>
        USB_Removal
    }
}
