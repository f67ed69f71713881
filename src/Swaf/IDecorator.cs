namespace Swaf
{
    /// <summary>
    /// Defines a decorator that can be applied to an instance.
    /// </summary>
    public interface IDecorator
	{
        /// <summary>
        /// The name of the named decorator instance: Eg. FieldTypeDecorator, NoAccessDecorator, etc.
        /// </summary>
        string Name
        {
            get;
        }

        /// <summary>
        /// The value of the decorator.
        /// </summary>
        string Value
        {
            get;
        }

        bool IsStandin
        {
            get;
        }

        /// <summary>
        /// Place an instance through the decorator.
        /// </summary>
        /// <param name="theInst">The object being decorated.</param>
        /// <returns>The decorated object.</returns>
        object decorateInstance(object theInst);
	}
}
