namespace MediaCache
{
	/// <summary>
	/// What an image list holds: the files of one folder, or of that folder and all below it.
	/// The imageFileInfo names are the same two choices.
	/// </summary>
	public enum ImageListType
	{
		filesOnly,
		deepFiles,
	}

	/// <summary>
	/// What retrieveImage puts in the image it returns: the bytes, the file details and EXIF
	/// properties, or both.
	/// </summary>
	public enum ImageData
	{
		imageDataOnly,
		exifDataOnly,
		allData
	}
}
