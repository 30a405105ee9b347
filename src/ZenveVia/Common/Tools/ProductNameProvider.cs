namespace ZenveVia.Common.Tools
{
    public class ProductNameProvider
    {
        public static ProductNameProvider Instanse { get; } = new ProductNameProvider();

        /// <summary>The product's folder name, as under ProgramData.</summary>
        public string MainName => "ZenveVia";
    }
}
