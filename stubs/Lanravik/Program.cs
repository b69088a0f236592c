/*
 * Stand-in for the Lanravik desktop application, which the setup installs and starts but which is
 * another program. It only prints that it ran and from where.
 */
static class Program {
    static void Main() {
        System.Console.WriteLine("Lanravik stand-in ran from " + System.Reflection.Assembly.GetExecutingAssembly().Location);
    }
}
