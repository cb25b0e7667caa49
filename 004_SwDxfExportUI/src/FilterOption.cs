/*
 * Pairs a filter value of any type with its display label; both are fixed when the option is
 * created.
 */
namespace SwDxfExport.UI
{
   /// <summary>
   /// A value offered by a filter, together with its display label.
   /// </summary>
   public sealed class FilterOption<T>
   {
      internal FilterOption(T value, string label)
      {
         this.Value = value;
         this.Label = label;
      }

      public T Value { get; }
      public string Label { get; }
   }
}
