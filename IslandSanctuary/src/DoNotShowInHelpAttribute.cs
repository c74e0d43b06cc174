/*
 * Marker attribute that only methods can carry; it holds no data.
 */
using System;

namespace IslandSanctuary;
[AttributeUsage(AttributeTargets.Method)]
public class DoNotShowInHelpAttribute : Attribute
{
    public DoNotShowInHelpAttribute() : base() { }
}
