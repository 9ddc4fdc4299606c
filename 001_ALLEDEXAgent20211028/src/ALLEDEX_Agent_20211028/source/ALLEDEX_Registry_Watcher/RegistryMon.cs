///////////////////////////////////////////////////////////////////////
//
// Name: RegistryMonitor.cs
//
// Purpose: monitor the registry for changes
//
// https://stackoverflow.com/questions/9794562/can-we-watch-the-registry-in-c-sharp
// https://stackoverflow.com/questions/500829/how-to-wait-until-registry-value-is-changed-in-windows-using-c
//
//
///////////////////////////////////////////////////////////////////////
using System;

#pragma warning disable 1591
namespace RegistryUtils
{
    [Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8,
    }
}
