public static class Utils
{
	/// <summary>
	/// Splits elapsed seconds into whole hours, minutes and seconds: 3725.6 gives 1, 2, 5.
	/// </summary>
	public static void CalculateTime(float time, out int hours, out int minutes, out int seconds)
	{
		int total = (int)time;
		hours = total / 3600;
		minutes = total % 3600 / 60;
		seconds = total % 60;
	}
}
