/*
 * Fixed rules for feedback: beans earned per day's feedback count, the valid rating range 1 to 5,
 * and submission allowed only when no prior feedback is counted.
 */
namespace NorsaVia.Progression
{
    public static class FeedbackBeanReward
    {
        public const int BeansPerFeedback = 5;
        public const int DailyCap = 25;

        public static int Calculate(int feedbackReceivedToday)
        {
            // Counts above 5 stop adding, so 3 give 15 beans and 8 give 25. Zero or negative
            // counts give 0.
            if (feedbackReceivedToday > 0)
                return System.Math.Min(feedbackReceivedToday, BeansPerFeedback) * BeansPerFeedback;
            return 0;
        }

        public static bool IsValidRating(int rating)
        {
            return rating >= 1 && rating <= 5;
        }

        public static bool CanSubmitForProjectToday(int priorFeedbackCount)
        {
            return priorFeedbackCount == 0;
        }
    }
}
