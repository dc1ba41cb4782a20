/*
 * Holds the tunable parameters for LMCface landmark detection as a plain mutable object, with a
 * copy method and a compact one-line text form.
 */
namespace LMCface
{
    public class LMCfaceSettings
    {
        /// <summary>
        /// These defaults apply to instances created directly; the settings component assigns every
        /// property itself.
        /// </summary>
        public double ClusterRadius { get; set; } = 25.0;
        public double OutlierRejection { get; set; } = 2.0;
        public double ViewAngle { get; set; } = 25.0;
        public double ConeAngle { get; set; } = 35.0;
        public int CamerasPerCone { get; set; } = 12;
        public double LightAngle { get; set; } = 30.0;
        public double LightIntensity { get; set; } = 1.2;
        public double LightAmbient { get; set; } = 0.01;
        public bool DebugImages { get; set; } = false;

        public LMCfaceSettings() { }

        /// <summary>
        /// Every property is a value type, so the clone shares nothing with the original and can be
        /// changed independently.
        /// </summary>
        public LMCfaceSettings Clone()
        {
            return new LMCfaceSettings
            {
                ClusterRadius = this.ClusterRadius,
                OutlierRejection = this.OutlierRejection,
                ViewAngle = this.ViewAngle,
                ConeAngle = this.ConeAngle,
                CamerasPerCone = this.CamerasPerCone,
                LightAngle = this.LightAngle,
                LightIntensity = this.LightIntensity,
                LightAmbient = this.LightAmbient,
                DebugImages = this.DebugImages
            };
        }

        public override string ToString()
        {
            // Abbreviations match the input nicknames of the settings component, with LightAmbient
            // shown as LF.
            return $"LMCface Settings [CR:{ClusterRadius}, OR:{OutlierRejection}, VA:{ViewAngle}, " +
                   $"VC:{ConeAngle}, CN:{CamerasPerCone}, LA:{LightAngle}, LI:{LightIntensity}, LF:{LightAmbient}, DBG:{DebugImages}]";
        }
    }
}
