/*
 * Builds small JSON maps, starts a Host on them and steps it by frames, while every string sent to
 * Engine.Output lands in one static list that tests search by substring. Map clears that list, and
 * parallel test runs are off, so no two tests fill it at once.
 */
using System.Collections.Generic;
using System.Linq;
using FenviZoExample;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenviZoTests;

static class Play {
    public static List<string> Lines = new List<string>();

    public static Host Map(string rooms, string extra = "") {
        Lines.Clear();
        Engine.Output = Lines.Add;
        return new Host($$"""{ "area": 10, {{extra}} "rooms": [ {{rooms}} ] }""");
    }

    public static string Room(string name, string entities = "", int x = 0, int height = 184, string tiles = "") {
        // The spawn sits at x 40 on the bottom edge, because its y is taken from height.
        return $$"""{ "name": "{{name}}", "x": {{x}}, "y": 0, "width": 320, "height": {{height}}, "spawn": [40, {{height}}], "tiles": "{{tiles}}", "entities": [ {{entities}} ] }""";
    }

    public static string Event(string name) {
        return $$"""{ "name": "eventTrigger", "id": 1, "x": 0, "y": 0, "width": 320, "height": 184, "event": "ZalrotrasDSides/{{name}}" }""";
    }

    public static Host Frames(this Host host, int count) {
        for (int i = 0; i < count; i++) {
            host.Step();
        }
        return host;
    }

    public static int Count(string text) {
        return Lines.Count(l => l.Contains(text));
    }
}
