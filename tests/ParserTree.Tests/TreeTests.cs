/*
 * Unit tests that pin down how a ParserTree grammar turns text into a token dictionary. Each test
 * builds a small Tree and checks what Parse stores. Together they cover choosing the first child
 * that matches, reading up to a delimiter, mapping a character through a dictionary, returning
 * leftover input, gathering repeated matches into a list and rejecting input that no child
 * matches.
 */
using System;
using System.Collections.Generic;
using ParserTree;
using Xunit;

namespace ParserTree.Tests
{
    public class TreeTests
    {
        // A view-path-like grammar: 'v' or 'y' followed by a number.
        private static Tree LevelTree()
        {
            // MatchPicksTheFirstChildThatMatches expects "Y42" to reach the second child, so these
            // nodes must also accept an upper-case letter.
            return new Tree(
                new CharNode('v', "type", "view", true, new IntegerNode("id")),
                new CharNode('y', "type", "folder", true, new IntegerNode("id")));
        }

        [Fact]
        public void MatchPicksTheFirstChildThatMatches()
        {
            // For "Y42", the 'v' child fails and the 'y' child matches, giving type "folder". Then
            // 42 is read; the assertion compares boxed values, so the id must be stored as an int,
            // not a string or long.
            IDictionary<string, object> tokens = LevelTree().Parse("Y42");
            Assert.Equal("folder", tokens["type"]);
            Assert.Equal(42, tokens["id"]);
            // A CharNode built from its character alone still matches on that character.
            Assert.False(new CharNode('v').Match("x1"));
            Assert.True(new CharNode('v').Match("v1"));
        }

        [Fact]
        public void ParseReadsDelimitedTextAndDictionaries()
        {
            var ops = new Dictionary<char, object> { { '<', "lt" }, { '>', "gt" } };
            Tree tree = new Tree(new FindNode('=', "key", new DictionaryNode(ops, "op")));
            // For "p100=<", FindNode stores everything before '=' ("p100") under "key", and the
            // DictionaryNode maps '<' to "lt" under "op".
            IDictionary<string, object> tokens = tree.Parse("p100=<");
            Assert.Equal("p100", tokens["key"]);
            Assert.Equal("lt", tokens["op"]);
        }

        [Fact]
        public void LeftoverInputIsReturnedByTheTwoArgumentParse()
        {
            var tokens = new Dictionary<string, object>();
            // Parsing stops after the 5 at '/', so "/rest" comes back and the tokens go into the
            // caller's dictionary.
            string rest = LevelTree().Parse("v5/rest", tokens);
            Assert.Equal("/rest", rest);
            Assert.Equal(5, tokens["id"]);
            // The one-argument form keeps what it read and only warns about the leftover.
            Assert.Equal(5, LevelTree().Parse("v5/rest")["id"]);
        }

        [Fact]
        public void CollectionGathersAnItemThatMatchesSeveralTimesInARow()
        {
            // CharNode stores its token with Add, as the view-path grammar's value segments do.
            Tree tree = new Tree(new CollectionNode<string>("letters", "letter", new CharNode('a', "letter", "A")));
            // Each 'a' yields "A" under "letter", and the collection gathers both under "letters".
            Assert.Equal(new List<string> { "A", "A" }, tree.Parse("aa")["letters"]);
        }

        [Fact]
        public void InputThatNoChildMatchesIsAnError()
        {
            Tree tree = new Tree(new CharNode('v', new CharNode('x')));
            // 'v' matches but its only child wants 'x' and sees 'z', so the whole parse fails, and
            // the message names the input.
            ArgumentException error = Assert.Throws<ArgumentException>(() => tree.Parse("vz"));
            Assert.Contains("vz", error.Message);
        }
    }
}
