using AutoFlowMacro.Core.Input;
using AutoFlowMacro.Core.Models;
using AutoFlowMacro.Core.Storage;

namespace AutoFlowMacro.Tests;

public class SerializerTests
{
    [Fact]
    public async Task Save_then_load_keeps_every_block_kind_and_nesting()
    {
        MacroBlock[] leaves =
        {
            new MouseMoveBlock(1, 2) { ExpressionX = "{x}+5" },
            new MouseButtonBlock(MouseButton.Right, KeyEventType.Release, 3, 4),
            new MouseClickBlock(MouseButton.Middle, MouseEventType.DoubleClick),
            new MouseScrollBlock(-120, Horizontal: true),
            new MouseDragBlock(1, 2, 3, 4, MouseButton.Left, 250),
            new KeyEventBlock(VirtualKey.LeftShift, KeyEventType.Press),
            new KeyPressBlock(VirtualKey.KeyE) { Enabled = false, Label = "e", Comment = "c" },
            new TypeTextBlock("hi {name}"),
            new DelayBlock(100, 200),
            new WaitForImageBlock("a.png", 0.8, 1000),
            new SetVariableBlock("n", "1"),
            new IncrementCounterBlock("n", 2),
            new PromptInputBlock("Name?", "name", "bob"),
            new WaitForPixelColorBlock(5, 6, "#FF0000", 3, 700),
            new ClipboardReadBlock("clip"),
            new ClipboardWriteBlock("text"),
            new LaunchAppBlock("app.exe", "-x", true, 10),
            new WindowFocusBlock("*Notepad*", 100),
            new FileReadBlock("in.txt", "v"),
            new FileWriteBlock("out.txt", "t", true),
        };
        // The same leaves appear under a group in one branch and as the Then list of an image
        // check in the other. This covers nesting at three levels.
        var nested = new LoopBlock(3, new MacroBlock[]
        {
            new IfVariableBlock("n", VariableCompareOp.GreaterThan, "2",
                new MacroBlock[] { new GroupBlock(leaves) },
                new MacroBlock[] { new IfImageFoundBlock("b.png", leaves, null, 0.7) }),
        });
        var script = new MacroScript { Name = "All", Blocks = new MacroBlock[] { nested } };
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

        await MacroSerializer.SaveAsync(script, path);
        var loaded = await MacroSerializer.LoadAsync(path);
        // The file is removed before asserting, so a failed assertion leaves no file behind.
        File.Delete(path);

        Assert.Equal("All", loaded.Name);
        // Matching serialized text checks every field of every block, including fields not
        // asserted one by one below.
        Assert.Equal(MacroSerializer.Serialize(script), MacroSerializer.Serialize(loaded));
        var loop = Assert.IsType<LoopBlock>(Assert.Single(loaded.Blocks));
        var branch = Assert.IsType<IfVariableBlock>(Assert.Single(loop.Body));
        var group = Assert.IsType<GroupBlock>(Assert.Single(branch.Then));
        Assert.Equal(leaves, group.Children);
        Assert.Equal(leaves, Assert.IsType<IfImageFoundBlock>(Assert.Single(branch.Else!)).Then);
        // The type tag is a snake_case name and enums are written by name. Renaming either changes
        // what saved files contain.
        Assert.Contains("\"$type\": \"key_press\"", MacroSerializer.Serialize(script));
        Assert.Contains("\"Key\": \"KeyE\"", MacroSerializer.Serialize(script));
    }

    /// <summary>
    /// A valid object without blocks, an unknown type tag, a group without its children, and text
    /// that is not JSON must all raise InvalidDataException with the same message prefix.
    /// </summary>
    [Theory]
    [InlineData("{\"Language\": \"en\"}")]
    [InlineData("{\"Blocks\": [{\"$type\": \"teleport\"}]}")]
    [InlineData("{\"Blocks\": [{\"$type\": \"group\"}]}")]
    [InlineData("not json")]
    public void Text_that_is_not_a_macro_throws_a_clear_error(string json)
    {
        var ex = Assert.Throws<InvalidDataException>(() => MacroSerializer.Deserialize(json));
        Assert.StartsWith("Not a macro", ex.Message);
    }
}
