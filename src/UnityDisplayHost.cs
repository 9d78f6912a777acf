/*
 * Adapts Unity's Screen API to the display-host interface: it captures the current mode, applies a
 * mode, and keeps a JSON recovery copy of the original mode on disk for reading back later.
 * Recovery writes go to a temporary file that is flushed and then swapped into place. It also
 * patches the game's UI sizing method through Harmony. A transpiler redirects that method's
 * Screen.width and Screen.height reads to reference-size methods, and a postfix scales its float
 * result. Both take effect only while the plugin instance has UI compensation enabled.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace ValheimSupersampling
{
/// <summary>
/// The fullscreen mode is stored as its integer value, and the refresh rate is kept as a
/// numerator/denominator pair rather than a float.
/// </summary>
internal sealed class UnityDisplayHost:IDisplayHost{readonly string path;public UnityDisplayHost(string path){this.path=path;}public DisplayMode Capture(){var r=Screen.currentResolution.refreshRateRatio;return new DisplayMode{Width=Screen.width,Height=Screen.height,Fullscreen=(int)Screen.fullScreenMode,RateNumerator=r.numerator,RateDenominator=r.denominator};}
/// <summary>
/// A zero denominator, as found in modes that never set one, is sent as 1 so the refresh ratio
/// stays defined.
/// </summary>
public void Set(DisplayMode mode){if(mode==null||!mode.Valid)throw new ArgumentException("Invalid resolution.");Screen.SetResolution(mode.Width,mode.Height,(FullScreenMode)mode.Fullscreen,new RefreshRate{numerator=mode.RateNumerator,denominator=mode.RateDenominator==0?1u:mode.RateDenominator});}
/// <summary>
/// Validation happens before writing, so this method never persists an invalid mode.
/// </summary>
public void SaveRecovery(DisplayMode original){if(original==null||!original.Valid)throw new ArgumentException("Current display settings could not be captured.");RecoveryFile.Write(path,JsonUtility.ToJson(original,true));}
public void ClearRecovery(){if(File.Exists(path))File.Delete(path);}
/// <summary>
/// A missing file means nothing to restore and yields null, while unreadable or invalid contents
/// throw instead.
/// </summary>
public DisplayMode ReadRecovery(){if(!File.Exists(path))return null;var mode=JsonUtility.FromJson<DisplayMode>(File.ReadAllText(path));if(mode==null||!mode.Valid)throw new InvalidDataException("Saved display recovery data is invalid; automatic switching was skipped.");return mode;}
/// <summary>
/// Screen.resolutions carries no fullscreen mode, so every entry gets 0.
/// </summary>
public static System.Collections.Generic.List<DisplayMode> Available(){return Screen.resolutions.Select(x=>new DisplayMode{Width=x.width,Height=x.height,Fullscreen=0,RateNumerator=x.refreshRateRatio.numerator,RateDenominator=x.refreshRateRatio.denominator}).ToList();}}
internal static class RecoveryFile{
internal static void Write(string path,string contents){
var bytes=new System.Text.UTF8Encoding(false).GetBytes(contents);
Write(path,stream=>{stream.Write(bytes,0,bytes.Length);});
}
/// <summary>
/// The GUID suffix gives each call its own temporary file, and CreateNew fails rather than
/// overwrite an existing one.
/// </summary>
internal static void Write(string path,Action<Stream> write){
path=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(path));
var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
try{
using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
write(stream);
// Flushing through to disk before the swap keeps a crash from leaving the destination pointing at
// unwritten data.
stream.Flush(true);
}
// File.Replace requires an existing destination, so a first write uses Move. The finally block
// removes the temporary file if writing or swapping failed.
if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
}finally{if(File.Exists(temp))File.Delete(temp);}
}}
internal sealed class UiCompensation
{
    public bool Supported { get; private set; }
    public string Detail { get; private set; } = "UI adapter unavailable.";
    public void Install(HarmonyLib.Harmony harmony, Plugin plugin)
    {
        System.Reflection.MethodInfo target=null;
        try
        {
            // The method is resolved by type name and patched with ScaleResult as postfix and
            // UseReferenceSize as transpiler.
            target=(System.Reflection.MethodInfo)GameApiContract.UiSize.Resolve(HarmonyLib.AccessTools.TypeByName);
            harmony.Patch(target,null,
                new HarmonyLib.HarmonyMethod(typeof(UiCompensation),nameof(ScaleResult)),
                new HarmonyLib.HarmonyMethod(typeof(UiCompensation),nameof(UseReferenceSize)),
                null,null);
            Supported=true;Detail="Native UI size compensation ready.";
        }
        catch(Exception e)
        {
            // Any failure, including the transpiler's NotSupportedException, leaves compensation
            // unsupported and logs the base exception's message.
            Supported=false;plugin.RemoveOwnPatches(new System.Reflection.MethodBase[]{target});
            Detail="UI compensation unavailable: "+e.GetBaseException().Message;plugin.LogWarning(Detail);
        }
    }
    static bool Active{get{return Plugin.Instance!=null && Plugin.Instance.CompensateUi;}}
    /// <summary>
    /// While inactive, this returns the real screen size, so the patched method behaves as before.
    /// </summary>
    public static int ReferenceWidth(){return Active?Plugin.Instance.NativeWidth:Screen.width;}
    public static int ReferenceHeight(){return Active?Plugin.Instance.NativeHeight:Screen.height;}
    static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> UseReferenceSize(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var list=instructions.ToList();
        var width=HarmonyLib.AccessTools.PropertyGetter(typeof(UnityEngine.Screen),"width");
        var height=HarmonyLib.AccessTools.PropertyGetter(typeof(UnityEngine.Screen),"height");
        int widthReads=0,heightReads=0;
        foreach(var instruction in list)
        {
            if(instruction.Calls(width))
            {
                instruction.opcode=System.Reflection.Emit.OpCodes.Call;
                instruction.operand=HarmonyLib.AccessTools.Method(typeof(UiCompensation),"ReferenceWidth");widthReads++;
            }
            else if(instruction.Calls(height))
            {
                instruction.opcode=System.Reflection.Emit.OpCodes.Call;
                instruction.operand=HarmonyLib.AccessTools.Method(typeof(UiCompensation),"ReferenceHeight");heightReads++;
            }
        }
        // If either dimension read is missing, the method no longer matches the expected shape,
        // and throwing makes Install report it as unsupported.
        if(widthReads==0 || heightReads==0)throw new System.NotSupportedException("The game's UI sizing method has changed.");
        return list;
    }
    static void ScaleResult(ref float __result)
    {
        if(Active)__result*=RenderMath.UiRatio(Screen.height,Plugin.Instance.NativeHeight,Plugin.Instance.UiAdjustment);
    }
}
public interface IDisplayHost{DisplayMode Capture();void Set(DisplayMode mode);void SaveRecovery(DisplayMode original);void ClearRecovery();}
public enum SamplingMode{Off=0,InGame=1,SystemDSR=2}
public enum SwitchPhase{Idle=0,Applying=1,Confirming=2,Active=3,Restoring=4,Failed=5}
}
