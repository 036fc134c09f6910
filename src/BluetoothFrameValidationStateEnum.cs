namespace CharacterHub
{
    /// <summary>
    /// Where HandleThreadBasedRead stands in the stream of device bytes: FindB0 looks for the 0x24
    /// that starts a frame, and ValidateNextB0 stores the frame body and checks that the byte after
    /// it starts the next frame.
    /// </summary>
    public enum BluetoothFrameValidationStateEnum
    {
        FindB0,
        ValidateNextB0,
    }
}
