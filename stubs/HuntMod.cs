/*
 * Stand-in for the other add-on, HuntMod: its keyboard input behaviour, which opens its card picker and
 * starts a hold when H is pressed. Its state is readable so a run can show it.
 */
using UnityEngine;

namespace HuntMod.Runtime
{
    public class CardPicker { public bool IsOpen { get; private set; } public void Open() => IsOpen = true; public void Close() => IsOpen = false; }
    public class NativeCardInput : MonoBehaviour
    {
        CardPicker picker = new CardPicker();
        public bool Holding { get; private set; }
        public bool PickerOpen => picker.IsOpen;
        void Update() { if (Input.GetKeyDown(KeyCode.H)) { picker.Open(); Holding = true; } }
        public void CancelHold() => Holding = false;
    }
}
