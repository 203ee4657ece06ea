/*
 * Exposes this add-in to MEF composition as an IAddin, giving the shared base entry its database
 * file name and reporting a fixed name.
 */
namespace GenericPRCTelemetryAddin
{
    using System.ComponentModel.Composition;

    using GarneVel.Addin;

    using Common.Entry;

    [Export(typeof(IAddin))]
    public class AddinEntry : Common.Entry.AddinEntry
    {
        public AddinEntry() : base("telemetry_data_prc.db")
        {
        }

        public override string Name
        {
            get
            {
                return "GenericPRCTelemetryAddin";
            }
        }
    }
}
