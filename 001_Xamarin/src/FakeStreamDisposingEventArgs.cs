/// <summary>
/// Carries the buffer read from a stream that is being disposed.
/// </summary>
class FakeStreamDisposingEventArgs {
	public byte[] ReadBuffer;
}
