using System;
using BepInEx.Configuration;

namespace MelonLoader.Preferences;

/// <summary>
/// A mod hands one to CreateEntry; the entry's BepInEx description carries what it accepts.
/// </summary>
public abstract class ValueValidator
{
    public abstract AcceptableValueBase ToAcceptable(Type type);
}
