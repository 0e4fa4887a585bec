/*
 * Declares a callback that receives one FaceSearchData and returns nothing.
 */
namespace Alravik.VisualCasino.BL
{
	public delegate void FaceSearchDelegate(FaceSearchData faceSearchData);
}
