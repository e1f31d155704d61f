public static class Program {
    public static int Main(string[] args) {
        return Functions.Start(args);
    }
}
