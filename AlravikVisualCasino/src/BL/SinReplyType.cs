/*
 * Names two reply kinds, reply 0 and replyAll 1.
 */
namespace Alravik.VisualCasino.BL
{
	public enum SinReplyType
	{
		reply,
		replyAll
	}
}
