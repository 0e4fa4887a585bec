/*
 * Carries a scored id together with a separate integer sort value.
 */
namespace Alravik.VisualCasino.SinClient7.BL
{
    public class ScoreMap
    {
        public string id { get; set; }
        public double score { get; set; }
        public int sortScore { get; set; }
    }
}
