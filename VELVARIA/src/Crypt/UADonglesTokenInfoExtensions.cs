/*
 * Reports named-key use for a token, which is true whenever Stationary is nonzero.
 */
namespace VELVARIA.Crypt
{
	public static class UADonglesTokenInfoExtensions
	{
		public static bool UseNamedKeys(this UADonglesTokenInfo info)
		{
			return info.Stationary != 0;
		}
	}
}
