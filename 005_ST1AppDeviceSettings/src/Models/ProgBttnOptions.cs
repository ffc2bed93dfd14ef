/*
 * Defines the fixed list of functions a programmable keypad button can be given, as a dictionary
 * from option index to a ProgrammableButtonOption built from a firmware function byte plus codes.
 * Keys run from 0 to 52 without gaps. Key 0 holds the unset function with no codes. Each trailing
 * entry comment counts from zero, so its number is one less than the key. The private byte
 * constants exist only to fill these constructor calls.
 */
using System.Collections.Generic;

namespace ST1AppDeviceSettings.Models
{
    /// <summary>
    /// Modifier bytes follow the HID keyboard modifier bits (1 Ctrl, 2 Shift, 4 Alt, 8 GUI), so key
    /// 25 uses 3 for Ctrl-Shift and key 26 uses 5 for Ctrl-Alt with the Delete usage 0x4c. Some
    /// usages repeat under different modifiers: 0x2b appears bare and with 2, 4 and 8, and 0x46
    /// bare and with 4 and 8.
    /// </summary>
    internal static class ProgBttnOptions
    {
        // .............. firmware control defines
        private const byte BUTTON_FUNCTION_NOT_SET = 0x00;
        /// <summary>
        /// Keyboard entries take a modifier byte and a HID keyboard usage; modifier 0 sends the key
        /// alone. Modifier values combine by bit, so 0xa is 8 plus 2, as used for the Shift-GUI-Up
        /// Arrow entry.
        /// </summary>
        private const byte BUTTON_FUNCTION_KEYBOARD = 0x01;
        /// <summary>
        /// Consumer entries pass their HID consumer-page usage as the second positional argument
        /// rather than through hidCode, as with 0xe9 and 0xea for volume and 0x6f and 0x70 for
        /// screen brightness, and give no modifier.
        /// </summary>
        private const byte BUTTON_FUNCTION_CONSUMER = 0x02;
        /// <summary>
        /// Function values are not contiguous: after 0, 1 and 2 come 10 and 11. Helper-queue
        /// entries put one of the command bytes declared below into hidCode, so in those entries
        /// that argument holds a command code rather than a key usage.
        /// </summary>
        private const byte BUTTON_FUNCTION_USE_HELPER_QUEUE = 10;
        /// <summary>
        /// Rotated-arrow entries, keys 4 to 7, carry the arrow usages 0x52, 0x51, 0x50 and 0x4f
        /// with no modifier given, while keys 9 to 12 send the same usages as plain keyboard
        /// entries with modifier 0, so each arrow is listed under both functions.
        /// </summary>
        private const byte BUTTON_FUNCTION_ROTATED_ARROW = 11;

        /// <summary>
        /// Command codes for the helper-queue function, each used by exactly one entry: key 8 uses
        /// 1, key 15 uses 3 and key 32 uses 7.
        /// </summary>
        private const byte TOGGLE_ONSCREEN_KEYBOARD = 1;
        private const byte CAMERA_BUTTON = 0x03;
        private const byte TOGGLE_TOUCHSCREEN_ENDIS = 7;
        // ...............................

        internal static readonly Dictionary<int, ProgrammableButtonOption> progBttnOptions = new Dictionary<int, ProgrammableButtonOption>
        {
            { 0,  new ProgrammableButtonOption(BUTTON_FUNCTION_NOT_SET) }, // None selected

            { 1,  new ProgrammableButtonOption(BUTTON_FUNCTION_CONSUMER,  0xe9) }, // 0  Volume Up
            { 2,  new ProgrammableButtonOption(BUTTON_FUNCTION_CONSUMER,  0xea) }, // 1  Volume Down
 
            { 3,  new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD,     hidCode: 0x28) }, // 2  Enter
            { 4,  new ProgrammableButtonOption(BUTTON_FUNCTION_ROTATED_ARROW, hidCode: 0x52) }, // 3  Up Arrow
            { 5,  new ProgrammableButtonOption(BUTTON_FUNCTION_ROTATED_ARROW, hidCode: 0x51) }, // 4  Down Arrow
            { 6,  new ProgrammableButtonOption(BUTTON_FUNCTION_ROTATED_ARROW, hidCode: 0x50) }, // 5  Left Arrow
            { 7,  new ProgrammableButtonOption(BUTTON_FUNCTION_ROTATED_ARROW, hidCode: 0x4f) }, // 6  Right Arrow
            { 8,  new ProgrammableButtonOption(BUTTON_FUNCTION_USE_HELPER_QUEUE, hidCode: TOGGLE_ONSCREEN_KEYBOARD) }, // 7  Onscreen Keyboard

            { 9,  new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x52) }, // 8  Up Arrow
            { 10, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x51) }, // 9  Down Arrow
            { 11, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x50) }, // 10 Left Arrow
            { 12, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x4f) }, // 11 Right Arrow
            { 13, new ProgrammableButtonOption(BUTTON_FUNCTION_CONSUMER,    0x6f) }, // 12 Screen Brightness Up
            { 14, new ProgrammableButtonOption(BUTTON_FUNCTION_CONSUMER,    0x70) }, // 13 Screen Brightness Down
            { 15, new ProgrammableButtonOption(BUTTON_FUNCTION_USE_HELPER_QUEUE, hidCode: CAMERA_BUTTON) }, // 14 Camera Button
            { 16, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, hidCode: 0x29) }, // 15 Escape

            { 17, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, hidCode: 0x2a) }, // 16 Backspace
            { 18, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, hidCode: 0x2b) }, // 17 Tab key
            { 19, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 2, 0x2b) }, // 18 SHIFT-Tab
            { 20, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x46) }, // 19 GUI-PrtScrn
            { 21, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD,    0, 0x46) }, // 20 PrtScrn
            { 22, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 4, 0x46) }, // 21 ALT-PrtScrn
            { 23, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 4, 0x2b) }, // 22 ALT-Tab
            { 24, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x2b) }, // 23 GUI-TAB

            { 25, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 3, 0x29) }, // 24 CTRL-SHIFT-ESC
            { 26, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 5, 0x4c) }, // 25 CTRL-ALT-DEL
            { 27, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 4, 0x3d) }, // 26 ALT-F4
            { 28, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x1b) }, // 27 GUI-X
            { 29, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x08) }, // 28 GUI-E
            { 30, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x0f) }, // 29 GUI-L
            { 31, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x12) }, // 30 GUI-O
            { 32, new ProgrammableButtonOption(BUTTON_FUNCTION_USE_HELPER_QUEUE, hidCode: TOGGLE_TOUCHSCREEN_ENDIS) }, // 31 Enable/Disable touch screen

            { 33, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x52) }, // 32 GUI-Up Arrow
            { 34, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x51) }, // 33 GUI-Down Arrow
            { 35, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x10) }, // 34 GUI-M
            { 36, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x50) }, // 35 GUI-Left Arrow
            { 37, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x4f) }, // 36 GUI-Right Arrow
            { 38, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x07) }, // 37 GUI-D
            { 39, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0xa, 0x52) }, // 38 SHIFT-GUI-Up Arrow
            { 40, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 8, 0x0b) }, // 39 GUI-H

            { 41, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x3a) }, // 40 F1
            { 42, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x3b) }, // 41 F2
            { 43, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x3C) }, // 42 F3
            { 44, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x3d) }, // 43 F4
            { 45, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x3e) }, // 44 F5
            { 46, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x3f) }, // 45 F6
            { 47, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x40) }, // 46 F7
            { 48, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x41) }, // 47 F8
            { 49, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x42) }, // 48 F9
            { 50, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x43) }, // 49 F10
            { 51, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x44) }, // 50 F11
            { 52, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0, 0x45) }, // 51 F12
        };
    }
}
