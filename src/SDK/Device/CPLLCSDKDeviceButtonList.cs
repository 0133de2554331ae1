/*
 * Ties a list-button device to its owner's UI board. The constructor copies the owner's board and
 * builds the button list through the overridable newList, which here makes a plain list whose ids
 * start at 100.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole = null;
        protected readonly ICPLLCOwner owner;
        protected readonly SOLNOTECListButtonsDevice device;
        protected readonly CPLLCSDKExtensionUIBoard uiBoard;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.owner = owner;
            this.device = device;
            uiBoard = owner.uiBoard;
            // newList runs inside the base constructor, so an override sees only the fields
            // assigned above and none of its own class's fields. onConsole has not been set by any
            // caller at this point.
            _list = newList(item, number);
        }
        /// <summary>
        /// Builds the device's list of buttons; subclasses give their own list type.
        /// </summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(String item, int number)
        {
            onConsole?.Invoke($"new [CPLLCSDKDeviceButtonList] device: {owner.Name}-item:{item}-number{number})");
            return new CPLLCSDKExtensionUIButtonList(uiBoard, device.coverType, 100, item, number);
        }
    }
}
