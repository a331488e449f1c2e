namespace Renvevio.DomainModels
{
    /// <summary>Type codes of a list-specification filter value.</summary>
    public static class DataSpecPredicateParamType
    {
        public const int Text = 1;
        public const int Number = 3;
        public const int Date = 4;
        public const int MultipleChoice = 6;
    }

    /// <summary>Column types of a combined view, as filter type codes.</summary>
    public static class ViewCombineColumnType
    {
        public const int String = 1;
        public const int Int = 2;
        public const int Double = 3;
        public const int DateTime = 4;
        public const int Date = 8;
        public const int Time = 9;
        public const int Long = 10;
        public const int Fraction = 11;
        public const int Money = 12;
        public const int Text = 13;
    }

    /// <summary>Field type codes, each with its own relational type mapping.</summary>
    public static class DslFieldType
    {
        public const int StringType = 1;
        public const int IntType = 2;
        public const int NumberType = 3;
        public const int DateType = 4;
        public const int RelationType = 5;
        public const int ListType = 6;
        public const int BoolType = 7;
    }
}
