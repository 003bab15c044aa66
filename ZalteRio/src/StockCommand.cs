namespace ZalteRio {
    // ONE PLACE THAT MAY CHANGE WHAT THE SHELF SAYS.
    public interface IStockWriter {
        /// <summary>
        /// Lock is a plain object, so it can be used with the C# lock statement.
        /// </summary>
        object Lock { get; }
        void MoveStock(Product p, decimal delta, string kind, string reference, string user);
        void SetStock(Product p, decimal value, string kind, string reference, string user);

        // A run of movements that has to land together.
        IStockBatch Begin();
    }

    public interface IStockBatch {
        void Move(Product p, decimal delta, string kind, string reference, string user);
        /// <summary>
        /// This overload adds a lot, which the other Move does not take.
        /// </summary>
        void Move(Product p, decimal delta, string kind, string reference, string user, string lot);
        void Commit();
    }
}
