namespace Welririx.Resources
{
    /// <summary>
    /// An employee, known by the employee ID that transactions, charges and adjustments record.
    /// </summary>
    public class Employee : IEmployee
    {
        public string EmployeeID { get; set; }
    }
}
