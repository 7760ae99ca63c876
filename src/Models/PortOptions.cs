/*
 * Holds per-port settings with defaults (Hotspot role, prefix 24, empty text) and lists every
 * PortRole and WanMode value for choice lists.
 */
using System.Net;
namespace ZalbeVia.Config.Models;
public static class PortChoices
{
 public static PortRole[] Roles { get; } = Enum.GetValues<PortRole>();
 public static WanMode[] Modes { get; } = Enum.GetValues<WanMode>();
}
public sealed class PortOptions{public string Name{get;set;}="";public PortRole Role{get;set;}=PortRole.Hotspot;public WanMode Mode{get;set;}public string Address{get;set;}="";public int Prefix{get;set;}=24;public string Gateway{get;set;}="";public string Dns{get;set;}="";
/// <summary>
/// A shallow copy is enough because every property is a string, int or enum.
/// </summary>
public PortOptions Copy()=>(PortOptions)MemberwiseClone();}
