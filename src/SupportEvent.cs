/*
 * Holds a time, category text and integer code as an immutable record compared by value.
 */
using System;
namespace StokDepo;
public sealed record SupportEvent(DateTime Utc,string Category,int Code);
