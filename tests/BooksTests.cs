/*
 * Covers books through their screen, and lecterns. Typed keys go into the open BookUI, Esc closes
 * it, and its buttons are found by name and clicked. A book's text and title are then read from
 * Books by the item's BookId, which shows what the host keeps. Lecterns are worked with [E], plus
 * one request sent straight to BlockNet in place of a button on the screen.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

// A book and quill is written in its screen and kept by the host; a lectern holds a book and gives it back.
public class BooksTests
{
    static void Esc()
    {
        // Escape is pressed for one step and then released, and two more steps let the screen
        // close before the next check.
        Keyboard.current.escapeKey.Press();
        Session.Steps(1);
        Keyboard.current.escapeKey.Release();
        Session.Steps(2);
    }

    [Fact]
    public void WhatIsWrittenInABookIsKeptWithIt()
    {
        var p = MoonSteps.Moon();
        try
        {
            MoonSteps.Hold(p, Books.Writable);
            var book = (BookItem)p.currentlyHeldObjectServer;
            // A use aimed five units above the camera opens the screen for the held book.
            MoonSteps.Use(p, p.gameplayCamera.transform.position + Vector3.up * 5f);
            Assert.True(BookUI.IsOpen);
            Keyboard.current.TypeText("Day one: dug a hole.");
            Esc();
            Assert.False(BookUI.IsOpen);
            // The text is read from the host's record by BookId, not from the screen, so it
            // outlasts the closing.
            Assert.Equal("Day one: dug a hole.", Books.Of(book.BookId).Pages[0]);
        }
        finally { Session.Stop(); }
    }

    // A click on one of the open book screen's buttons.
    static void Click(string label)
    {
        // A button is found by its object name, "Button " plus the label, and clicked with a
        // left-button pointer event. First throws when no such button exists.
        Object.FindObjectsOfType<Button>().First(b => b.name == "Button " + label).OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
        Session.Steps(2);
    }

    [Fact]
    public void SigningUsesUpTheBookAndQuillForAWrittenBook()
    {
        var p = MoonSteps.Moon();
        try
        {
            MoonSteps.Hold(p, Books.Writable);
            MoonSteps.Use(p, p.gameplayCamera.transform.position + Vector3.up * 5f);
            Keyboard.current.TypeText("The end.");
            // Sign moves the screen on to the title, so the next typing is the title, and Sign and
            // Close finishes.
            Click("Sign");
            Keyboard.current.TypeText("Diary");
            Click("Sign and Close");
            Assert.False(BookUI.IsOpen);
            // The book and quill is gone, and exactly one written book is in the slots.
            Assert.DoesNotContain(p.ItemSlots, g => MoonSteps.Type(g) == Books.Writable);
            var written = Assert.Single(p.ItemSlots, g => MoonSteps.Type(g) == Books.Written);
            Assert.Equal("Diary", Books.Of(((BookItem)written).BookId).Title);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ALecternTakesTheHeldBookAndGivesItBack()
    {
        var p = MoonSteps.Moon();
        try
        {
            var k = MoonSteps.Place(p, "lectern");
            // Nothing to lay on it: [E] goes on to the game.
            MoonSteps.E(p, k);
            Assert.Null(Lecterns.BookOn(k));

            MoonSteps.Hold(p, Books.Writable);
            MoonSteps.E(p, k);
            // [E] with the book held lays it on the lectern and takes it out of the inventory.
            Assert.Equal(Books.Writable, ItemData.TypeOf(Lecterns.BookOn(k)));
            Assert.DoesNotContain(p.ItemSlots, g => g is BookItem);
            // One page: a comparator reads it full.
            Assert.Equal(15, Lecterns.ComparatorLevel(k, BlockWorld.Instance.Get(k)));

            MoonSteps.E(p, k);
            Assert.True(BookUI.IsOpen);
            // The screen's "Take Book" request.
            BlockNet.RequestLectern(k, 2, 0, null);
            Esc();
            // After Esc the lectern is empty and a book is back in the inventory.
            Assert.Null(Lecterns.BookOn(k));
            Assert.Contains(p.ItemSlots, g => g is BookItem);
        }
        finally { Session.Stop(); }
    }
}
