namespace SmartInteractAddin.ContractHandlers.SmartGesture
{
    /// <summary>Gesture devices of GestureInner (touchpad, touch panel, air gesture), as GI_* take them.</summary>
    public enum SmartGestureType
    {
        SGPAD = 0,
        SGPanel = 1,
        SGAirGesture = 2,
    }
}
