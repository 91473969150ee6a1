/*
 * Age band and gender enums; each ends with Unknown, while Youth and Male are 0.
 */
namespace ElbeDex;

public enum SalesCustomerAgeBand
{
    Youth,
    Age19To29,
    Age30s,
    Age40Plus,
    AdultUnknownAge,
    Unknown
}

public enum SalesCustomerGender
{
    Male,
    Female,
    Unknown
}
