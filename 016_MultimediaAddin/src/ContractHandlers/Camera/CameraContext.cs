using System;

namespace MultimediaAddin.ContractHandlers.Camera
{
    /// <summary>
    /// Describes one camera and the control ranges for its contrast, brightness and exposure.
    /// </summary>
    public class CameraContext
    {
        /// <summary>
        /// The user friendly name of the camera
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// The symbolic Id of the camera
        /// </summary>
        public string SymbolicId { get; set; }

        /// <summary>
        /// The physical location of the camera
        /// </summary>
        public PayloadTypes.Camera.CameraLocation Location { get; set; }

        /// <summary>
        /// Control information for the contrast property
        /// </summary>
        public MediaControlInformation ContrastInfo { get; set; }

        /// <summary>
        /// Control information for the brightness property
        /// </summary>
        public MediaControlInformation BrightnessInfo { get; set; }

        /// <summary>
        /// Control information for the exposure property
        /// </summary>
        public MediaControlInformation ExposureInfo { get;set; }
    }

    /// <summary>
    /// Range and step for one camera control. Nothing here checks that Default lies within
    /// Minimum..Maximum or that Delta is positive.
    /// </summary>
    public class MediaControlInformation
    {
        /// <summary>
        /// The user friendly name of the camera control
        /// </summary>
        public String FriendlyName { get; set; }

        /// <summary>
        /// The Id of the camera control.
        /// This can be used to refer back to this control.
        /// </summary>
        public String Id { get; set; }
        /// <summary>
        /// Minimum value supported for the control.
        /// </summary>
        public double Minimum { get; set; }
        /// <summary>
        /// Maximum value supported for the control
        /// </summary>

        public double Maximum { get; set; }

        /// <summary>
        /// Delta or Step value for the control
        /// </summary>

        public double Delta { get; set; }

        /// <summary>
        /// Default value for the control
        /// </summary>
        public double Default { get; set; }

        /// <summary>
        /// Auto (on/off) supported for the control
        /// </summary>
        public bool AutoModeSupported { get; set; }
    }
}
