using System;

namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios.Model
{
    /// <summary>
    /// The product brands callers compare the SMBIOS brand (Device.Smbios.Brand, the firmware's text) with: the text
    /// is taken as a brand, and two brands are the same when their names are (ordinal, case-sensitive).
    /// </summary>
    public readonly struct BrandType
    {
        public static readonly BrandType Evritra = "Evritra";
        public static readonly BrandType EvritraYoga = "EvritraYoga";
        public static readonly BrandType YOGA = "YOGA";
        public static readonly BrandType Vantage = "Vantage";

        private readonly string _name;

        private BrandType(string name)
        {
            _name = name;
        }

        public static implicit operator BrandType(string brand) => new BrandType(brand);

        public static bool operator ==(BrandType left, BrandType right) => string.Equals(left._name, right._name, StringComparison.Ordinal);

        public static bool operator !=(BrandType left, BrandType right) => !(left == right);

        public override bool Equals(object obj) => obj is BrandType other && this == other;

        public override int GetHashCode() => _name == null ? 0 : StringComparer.Ordinal.GetHashCode(_name);
    }
}
