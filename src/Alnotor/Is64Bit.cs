namespace Alnotor
{
    public static class Is64Bit
    {
        /// <summary>64-разрядная Windows: COM-регистрация нужна и для 64-разрядных клиентов.</summary>
        public static bool OperatingSystem
        {
            get { return System.Environment.Is64BitOperatingSystem; }
        }
    }
}
