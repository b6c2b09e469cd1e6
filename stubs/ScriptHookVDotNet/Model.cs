// Part of the script host stand-in (see Script.cs): models. A model is its hash; hashes made from
// names use the Jenkins one-at-a-time hash of the lowercase name, and a null name gives hash 0,
// the default model, which stands for "no model".
using System.Collections.Generic;

namespace GTA
{
    public enum VehicleHash : uint
    {
        Journey = 4174679674,
        Sultan = 970598228
    }

    public struct Model
    {
        private static readonly HashSet<int> loaded = new HashSet<int>();

        public Model(int hash)
        {
            Hash = hash;
        }

        public Model(string name) : this(HashName(name))
        {
        }

        public Model(VehicleHash hash) : this(unchecked((int)hash))
        {
        }

        public int Hash { get; }

        public bool IsValid => Hash != 0;

        public bool IsLoaded => loaded.Contains(Hash);

        /// <summary>
        /// Streams the model in; here that completes at once for any valid model.
        /// </summary>
        public void Request()
        {
            if (IsValid) loaded.Add(Hash);
        }

        /// <summary>
        /// Lets the game stream the model out when it needs the memory, which it never does here.
        /// </summary>
        public void MarkAsNoLongerNeeded()
        {
        }

        private static int HashName(string name)
        {
            if (name == null) return 0;
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }

        public static implicit operator Model(int hash) => new Model(hash);
        public static implicit operator Model(string name) => new Model(name);
        public static implicit operator Model(VehicleHash hash) => new Model(hash);
        public static bool operator ==(Model left, Model right) => left.Hash == right.Hash;
        public static bool operator !=(Model left, Model right) => left.Hash != right.Hash;

        public override bool Equals(object obj) => obj is Model m && m.Hash == Hash;
        public override int GetHashCode() => Hash;
    }
}
