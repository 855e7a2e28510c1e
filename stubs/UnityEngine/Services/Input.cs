// Stand-in for the Unity engine (UnityEngine.Input, KeyCode, Touch, TouchPhase): headless, written
// from the scripts' calls. There is no keyboard or touch screen: no key is down, no touch exists
// (the player's clicks reach the scripts through UICamera instead).
using System;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetButton(string buttonName) => false;

        public static int touchCount => 0;
        public static Touch[] touches => new Touch[0];
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");
    }
}
