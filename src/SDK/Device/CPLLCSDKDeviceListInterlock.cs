/*
 * Wraps a button-list device so that its list is an interlock list, and forwards the current value
 * and mode changes to that list.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) :
            base(owner, device, item, number) { }
        protected override CPLLCSDKExtensionUIButtonList newList(String item, int number)
        {
            onConsole?.Invoke($"new [CPLLCSDKDeviceListInterlock] device: {owner.Name}-item:{item}-number{number})");
            // Builds the list from the UI board and the device's cover type.
            return new CPLLCSDKExtensionUIListInterlock(uiBoard, device.coverType,
                100, item, number);
        }
        /// <summary>
        /// Yields an empty string if the held list is not an interlock list or its value is null.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? String.Empty;
        public void setMode(String mode)
        {
            // The mode is logged even when the forward below is skipped because the list is not an
            // interlock list.
            onConsole?.Invoke($"[CPLLCSDKDeviceListInterlock] devicename: {owner.Name} mode:{mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }

}
