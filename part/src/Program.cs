/// <summary>
/// Entry point that passes one fixed message to Sub.Prog1.Show and exits.
/// </summary>
public class Program
{
    public static void Main()
    {
        Sub.Prog1.Show("Called from Main");
    }
}
