/*
 * Holds one name and value pair, fixed at construction since both setters are private.
 */
namespace DORMETRO.Utilities.Xml
{
    public class AttributeContainer
    {
        public AttributeContainer(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }
}
