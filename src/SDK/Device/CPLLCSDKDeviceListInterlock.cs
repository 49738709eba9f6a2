/*
 * Turns a button-list device into an interlock list: newList builds the list, and Current and
 * setMode reach it through _list, logging to the console on the way.
 */
extern alias ap;
using SOLNOTEC.SDK.Attribute;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device;

public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
{
    public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
    {
    }

    /// <summary>
    /// Override called by the base class to create its list, so _list holds this interlock type.
    /// </summary>
    protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
    {
        onConsole?.Invoke(string.Format(ap::SOLNOTEC.MapleSyrup._(-1505746203), this.device().Name, item, number));
        return new CPLLCSDKExtensionUIListInterlock(owner(), meta().coverType, 100, item, number);
    }
    
    /// <summary>
    /// Gives an empty string when _list is null or a different list type, never null.
    /// </summary>
    public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

    public void setMode(string mode)
    {
        // The log line is written even if no interlock list exists and the mode change is dropped.
        onConsole?.Invoke(ap::SOLNOTEC.MapleSyrup._(-1505746646) + this.device().Name + ap::SOLNOTEC.MapleSyrup._(-1505721801) + mode);
        (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
    }
}
