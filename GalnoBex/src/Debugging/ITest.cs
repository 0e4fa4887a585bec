/*
 * Contract for a named test whose setup and run steps both receive a TestResult.
 */
namespace GalnoBex.Debugging
{
    public interface ITest
    {
        string TestName { get; set; }
        void InitTest(TestResult testResult);
        void Run(TestResult testResult);
    }
}
