namespace SmartInteractAddin.ContractHandlers.SmartGesture
{
    /// <summary>Gesture codes GestureInner's metrics callback reports.</summary>
    public enum SG_CMD
    {
        AIR_GESTURE_LEFT = 1,
        AIR_GESTURE_RIGHT,
        AIR_GESTURE_DBLCLK,
        TS_SWIPE_VOLUME_UP_START,
        TS_SWIPE_VOLUME_UP_END,
        TS_SWIPE_VOLUME_DOWN_START,
        TS_SWIPE_VOLUME_DOWN_END,
        TS_SWIPE_BRIGHTNESS_UP_START,
        TS_SWIPE_BRIGHTNESS_UP_END,
        TS_SWIPE_BRIGHTNESS_DOWN_START,
        TS_SWIPE_BRIGHTNESS_DOWN_END,
        TP_SWIPE_VOLUME_UP_START,
        TP_SWIPE_VOLUME_UP_END,
        TP_SWIPE_VOLUME_DOWN_START,
        TP_SWIPE_VOLUME_DOWN_END,
        TP_SWIPE_BRIGHTNESS_UP_START,
        TP_SWIPE_BRIGHTNESS_UP_END,
        TP_SWIPE_BRIGHTNESS_DOWN_START,
        TP_SWIPE_BRIGHTNESS_DOWN_END,
    }
}
