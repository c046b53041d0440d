/*
 * Plan limits on users, branches and devices, numbered 1 to 3.
 */
namespace ElsaNix.Web.Domain.Licensing;

public enum Limit { Users = 1, Branches = 2, Devices = 3 }
