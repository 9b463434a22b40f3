/*
 * A positioned text box in points, with size, weight, color and optional fill.
 */
namespace StokDepo;
public sealed record PrintCell(double X,double Y,double Width,double Height,string Text,double Size=9,bool Bold=false,string Color="#243C48",string? Fill=null);
