/*
 * Example caller: looks for a template image inside a screen image and prints what each search
 * finds. Usage: dotnet run --project example -- template.png screen.png
 */
using NativeMethods;
using NativeMethods.Entities;
using System;
using System.Drawing;
using System.Linq;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- template.png screen.png");
    return 1;
}

using var template = new Bitmap(args[0]);
using var screen = new Bitmap(args[1]);

var element = new ImageElement
{
    Width = template.Width,
    Height = template.Height,
    BitmapString = string.Join(",", ImageHelper.GetPixelArray(template).SelectMany(row => row)),
};

Console.WriteLine($"FindBitmap: {ImageHelper.FindBitmap(template, screen)}");
Console.WriteLine(ImageHelper.FindBitmapPoint(element, screen, out var first)
    ? $"first match: {first.X},{first.Y}" : "first match: not found");
Console.WriteLine(ImageHelper.FindBitmapPoint(element, screen, out var tolerant, pixelCheck: true)
    ? $"first match with pixelCheck: {tolerant.X},{tolerant.Y}" : "first match with pixelCheck: not found");
var last = Point.Empty;
Console.WriteLine(ImageHelper.FindBitmapPoint(template, screen, ref last)
    ? $"last match: {last.X},{last.Y}" : "last match: not found");
return 0;
