// Stand-in for CSharpVitamins.ShortGuid, which no package registry reachable here serves.
// Only the members that the project calls: a Guid written as 22 URL-safe base64 characters.
using System;

namespace CSharpVitamins
{
    public struct ShortGuid
    {
        private readonly Guid guid;
        private readonly string value;

        public ShortGuid(Guid guid)
        {
            this.guid = guid;
            value = Convert.ToBase64String(guid.ToByteArray()).Substring(0, 22).Replace('/', '_').Replace('+', '-');
        }

        // Takes the 22 character form or a full Guid string.
        public ShortGuid(string value) : this(value.Length == 22
            ? new Guid(Convert.FromBase64String(value.Replace('_', '/').Replace('-', '+') + "=="))
            : Guid.Parse(value))
        {
        }

        public static ShortGuid NewGuid() => new ShortGuid(Guid.NewGuid());

        public override string ToString() => value;

        public static implicit operator string(ShortGuid shortGuid) => shortGuid.value;

        public static implicit operator ShortGuid(Guid guid) => new ShortGuid(guid);

        public static implicit operator ShortGuid(string value) => new ShortGuid(value);
    }
}
