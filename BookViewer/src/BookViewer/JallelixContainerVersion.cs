namespace BookViewer
{
	/// <summary>
	/// Unknown is the default value. GetFormatVersion returns Unsupported for any version string
	/// it does not recognise.
	/// </summary>
	enum JallelixContainerVersion
	{
		Unknown,
		Version100,
		Version100Minor500,
		Version200,
		Version300,
		Version400,
		Version410,
		Version420,
		Version500,
		Unsupported,
		Latest,
	}
}
