// Stand-in for Rain World's extensible enums (ExtEnum<T>) and the ExtEnum types the mod names:
// SoundID, MultiplayerUnlocks.SandboxUnlockID, PlacedObject.Type, AbstractPhysicalObject.AbstractObjectType.
using System.Collections.Generic;

public abstract class ExtEnumBase
{
    public string value;
    public int index;
    public override string ToString() => value;
}

public class ExtEnum<T> : ExtEnumBase where T : ExtEnum<T>
{
    /// <summary>The registered names, in registration order.</summary>
    public static readonly List<string> values = new List<string>();

    public ExtEnum(string value, bool register = false)
    {
        this.value = value;
        // The names sit in a plain list of strings here, while the game's values field is an
        // ExtEnumType.
        index = values.IndexOf(value);
        if (register && index < 0)
        {
            values.Add(value);
            index = values.Count - 1;
        }
    }

    public static bool operator ==(ExtEnum<T> a, ExtEnum<T> b) => a is null ? b is null : !(b is null) && a.value == b.value;
    public static bool operator !=(ExtEnum<T> a, ExtEnum<T> b) => !(a == b);
    public override bool Equals(object obj) => obj is ExtEnum<T> e && e == this;
    public override int GetHashCode() => value == null ? 0 : value.GetHashCode();
}

public class SoundID : ExtEnum<SoundID>
{
    public SoundID(string value, bool register = false) : base(value, register) { }
}

public class MultiplayerUnlocks
{
    public class SandboxUnlockID : ExtEnum<SandboxUnlockID>
    {
        public SandboxUnlockID(string value, bool register = false) : base(value, register) { }
    }
}
