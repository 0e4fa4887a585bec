/*
 * Exercises notification triggers, which decide whether a saved record meets a rule made of a
 * field name, a text value, a trigger action and a comparison operator. The dispatch trigger is
 * called through its static check with a record and its pre-edit original. The incident trigger is
 * taken from NotificationSetup by module and driven through INotificationTrigger. Its amount
 * comparisons run under a pinned culture.
 */
using System.Globalization;
using System.Threading;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.BL.Modules;
using Alravik.VisualCasino.BL.Notifications;
using Xunit;

namespace Alravik.Tests.BL
{
    public class NotificationTests
    {
        /// <summary>
        /// This is the field name the dispatch trigger checks for status; another name such as
        /// Other fails the condition.
        /// </summary>
        const string Status = "Dispatch Status";

        [Fact]
        public void DispatchTriggerGatesOnActionThenComparesStatusText()
        {
            NotificationTriggerAction add = NotificationTriggerAction.Add, edit = NotificationTriggerAction.Edit, delete = NotificationTriggerAction.Delete;
            NotificationConditionOperator equal = NotificationConditionOperator.Equals, any = NotificationConditionOperator.AnyChange;
            Dispatch dispatch = new Dispatch();

            // A new call: Add matches, Edit never does.
            Assert.True(DispatchNotificationTrigger.CheckConditionStatic(dispatch, null, "", "", add, any));
            Assert.True(DispatchNotificationTrigger.CheckConditionStatic(dispatch, null, Status, "Dispatched", add, equal));
            Assert.False(DispatchNotificationTrigger.CheckConditionStatic(dispatch, null, Status, "Dispatched", edit, equal));

            // A stored call that was cleared: compared by display text against its original.
            dispatch.InDatabaseBeforeNotification = true;
            dispatch.DispatchStatus = DispatchStatus.Completed;
            Dispatch original = new Dispatch { DispatchStatus = DispatchStatus.Arrived };
            // Once stored, the record is treated as an edit, so Add no longer matches.
            Assert.False(DispatchNotificationTrigger.CheckConditionStatic(dispatch, original, "", "", add, any));
            // Equals compares against the status's display text, not the enum name. Completed
            // shows as Cleared Scene, so the literal Completed fails.
            Assert.True(DispatchNotificationTrigger.CheckConditionStatic(dispatch, original, Status, "Cleared Scene", edit, equal));
            Assert.False(DispatchNotificationTrigger.CheckConditionStatic(dispatch, original, Status, "Completed", edit, equal));
            // AnyChange matches here because the original was Arrived. Passing the record as its
            // own original shows no change and fails.
            Assert.True(DispatchNotificationTrigger.CheckConditionStatic(dispatch, original, Status, "", edit, any));
            Assert.False(DispatchNotificationTrigger.CheckConditionStatic(dispatch, dispatch, Status, "", edit, any));
            Assert.False(DispatchNotificationTrigger.CheckConditionStatic(dispatch, original, "Other", "", edit, any));
            Assert.False(DispatchNotificationTrigger.CheckConditionStatic(dispatch, original, Status, "", delete, any));
            // An original of another type makes the check false.
            Assert.False(DispatchNotificationTrigger.CheckConditionStatic(dispatch, "not a dispatch", Status, "", edit, any));

            // Once deleted only Delete (or All through it) matches.
            dispatch.IsDeleted = true;
            // IsDeleted turns the event into a Delete, so Edit fails while All still matches.
            Assert.False(DispatchNotificationTrigger.CheckConditionStatic(dispatch, original, Status, "", edit, any));
            Assert.True(DispatchNotificationTrigger.CheckConditionStatic(dispatch, original, Status, "", NotificationTriggerAction.All, any));
        }

        [Fact]
        public void IncidentTriggerComparesFlagsAndAmounts()
        {
            // NotificationSetup gives no trigger for Dispatch, which is why its checks above go
            // through the static method.
            Assert.Null(NotificationSetup.GetTrigger(Module.Dispatch));
            INotificationTrigger trigger = NotificationSetup.GetTrigger(Module.Incident);
            Assert.IsType<IncidentNotificationTrigger>(trigger);
            // The flag field offers only Equals. Below, AnyChange still matches because the
            // original had the flag unset, and GretterThan does not.
            Assert.Equal("Equals", string.Join(",", trigger.GetOperators("Police Involved")));

            Incident incident = new Incident { InDatabaseBeforeNotification = true, IsPoliceInvolved = true, RecoveryAmount = 1250.5m };
            Incident original = new Incident { RecoveryAmount = 1250.5m };
            NotificationTriggerAction edit = NotificationTriggerAction.Edit;
            Assert.True(trigger.CheckCondition(incident, original, "Police Involved", "True", edit, NotificationConditionOperator.Equals));
            Assert.True(trigger.CheckCondition(incident, original, "Police Involved", "True", edit, NotificationConditionOperator.AnyChange));
            Assert.False(trigger.CheckCondition(incident, original, "Police Involved", "True", edit, NotificationConditionOperator.GretterThan));

            CultureInfo culture = Thread.CurrentThread.CurrentCulture, uiCulture = Thread.CurrentThread.CurrentUICulture;
            // The amount checks depend on thread culture. Both cultures are pinned to invariant
            // and restored in finally, so the currency text parses the same everywhere and later
            // tests are unaffected.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            try
            {
                string amount = "Recovery / Loss Amount";
                // The currency symbol and thousands separator are accepted: $1,250.50 equals the
                // stored 1250.5.
                Assert.True(trigger.CheckCondition(incident, original, amount, "$1,250.50", edit, NotificationConditionOperator.Equals));
                // 1250.5 is above 1000, so GretterThan holds and LessThan fails.
                Assert.True(trigger.CheckCondition(incident, original, amount, "1000", edit, NotificationConditionOperator.GretterThan));
                Assert.False(trigger.CheckCondition(incident, original, amount, "1000", edit, NotificationConditionOperator.LessThan));
                // Text that is not a number makes the condition false instead of throwing.
                Assert.False(trigger.CheckCondition(incident, original, amount, "lots", edit, NotificationConditionOperator.LessThan));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }
    }
}
