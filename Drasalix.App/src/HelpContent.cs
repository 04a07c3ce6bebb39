/*
 * Holds the in-app help guide as a fixed array of topics, plus a word search over that array. Each
 * entry carries a category, a title, a keyword string and any number of body lines. Search reads
 * only the Title, Keywords and Body of each topic. It keeps the topics that contain every query
 * word somewhere in those three parts. It then orders them by how many query words appear in the
 * title or keywords alone. An empty query returns the whole array in the order it is declared.
 */
namespace Drasalix.App;

/// <summary>
/// The help guide, written for people, not for programmers. Every topic is
/// plain English: what to do, step by step, and the one thing people ask twice.
/// </summary>
public static class HelpContent
{
    /// <summary>Topics whose text mentions <paramref name="query"/>, best match first.</summary>
    public static IEnumerable<HelpTopic> Search(string query)
    {
        // A null query is treated as empty. The query is split on the space character only. Empty
        // pieces are dropped and each piece is trimmed, so "  Save   PDF " gives the two words
        // "Save" and "PDF". A query made only of spaces gives no words at all. A tab inside a
        // piece is not a separator: it stays inside the word, and such a word will rarely match
        // anything.
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With no words there is nothing to filter or rank. This covers a null query, an empty
        // query and a query of only spaces.
        if (words.Length == 0)
        {
            // Returns the array itself, not a copy or a filtered sequence. Callers therefore see
            // every topic in the order the entries are written below.
            return Topics;
        }
        // Builds two texts per topic. Head is the title and keywords, and it is used only for
        // ranking. Body is the title, keywords and all body lines joined with spaces, and it is
        // used for filtering. Because Body includes Head, each topic's score runs from zero up to
        // the number of query words, and a repeated query word counts twice. Matching is by
        // substring, ignoring case, so "print" also hits "printer" and "printing".
        // OrderByDescending is stable, so topics with equal scores keep their array order. The
        // query is deferred: it is evaluated again each time the result is enumerated.
        return Topics
            .Select(t => (Topic: t, Head: t.Title + " " + t.Keywords, Body: t.Title + " " + t.Keywords + " " + string.Join(" ", t.Body)))
            .Where(x => words.All(w => x.Body.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => words.Count(w => x.Head.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Select(x => x.Topic);
    }

    /// <summary>
    /// Each entry reads new(category, title, keywords, body lines...). The keyword string is
    /// searched like the rest of the text and also counts toward the ranking. Adding a topic's
    /// likely search terms there lifts it above topics that mention those terms only in their body
    /// lines. Entries sharing a category are written next to each other. Their position in this
    /// array is the order Search returns for an empty query, and the tie-break order when scores
    /// are equal. Body lines keep their leading markers such as "1.", "* " or "! ". Those markers
    /// are part of the searchable text.
    /// </summary>
    public static readonly HelpTopic[] Topics =
    [
        new("Getting started", "Open a Publisher file", "pub open import original recent drop",
            "DrasaLix opens Microsoft Publisher files (.pub) from Publisher 2002 to 2021 (files from Publisher 97, 98 and 2000 are partially supported), and its own documents (.lish).",
            "1. Choose File → Open → Browse…, or press Ctrl+O.",
            "2. Pick the .pub file. It opens ready to edit.",
            "* You can also drop a .pub or .lish file onto the page, or pick one from File → Open → Recent.",
            "! Your original .pub file is never changed. Your work is saved as a separate DrasaLix document (.lish).",
            "! If a file opens \"with notes\", some features of that file are shown approximately. Check those pages before you print."),

        new("Getting started", "Save your work", "save lish save as autosave recovery unsaved",
            "1. Press Ctrl+S (or File → Save). The first time, choose a name and folder.",
            "2. Use File → Save As (Ctrl+Shift+S) to save a copy under another name.",
            "DrasaLix documents end in .lish. A publication opened from a .pub file is saved next to it as a .lish file; the .pub stays as it was.",
            "! While you work, a recovery copy of unsaved changes is kept every two minutes. If DrasaLix closes before you save (a crash, or the app was force-quit), it offers to reopen that work the next time it starts. Copies are also in File → Help → Open Recovery Folder."),

        new("Getting started", "Free trial and licence", "trial licence licence key buy files three 3 days renew",
            "The first time DrasaLix starts it asks you to read and accept the licence agreement and the terms of service (tick I agree, then Accept). You do this once: it carries on when you buy a licence and when DrasaLix is updated. File → About shows the date you accepted.",
            "Without a licence key DrasaLix is a free trial: it works for 9 days from the first start, and you can change up to 10 different files.",
            "The first time DrasaLix starts it needs an internet connection once, to record the start of your trial. After that the trial works offline until its 9 days are over.",
            "A file uses a place the first time you change or save it. Opening a file to read, print or export it uses no place, and editing the same file again does not use another.",
            "A file keeps its place for the whole trial, even if you delete it. When all 10 places are used you can still open and read other files, but not change them. File → About → Licence lists the files using a place. A licence removes the limit.",
            "A licence ($60) removes the limits. The right to use DrasaLix is for life, on one computer at a time. Support and updates are included until 31 December 2029, whenever the licence was bought; after that date DrasaLix keeps working.",
            "To move your licence to another computer, first choose File → About → Licence → Deactivate on the old one, then enter the same code on the new one (up to 5 times in a year). If the old computer is lost or broken, enter your code on the new one and choose Email me a confirmation code: a code is sent to the email address you bought with, and typing it into DrasaLix moves the licence to the new computer. You get 3 tries to type it right; after 3 wrong codes the licence is locked for 24 hours (write to help@desk-support.example to open it sooner). If you can no longer read that mailbox, write to help@desk-support.example.",
            "DrasaLix checks the licence server when it starts; a computer that has not been able to reach it for 9 days asks you to connect once.",
            "1. Choose File → About → Licence, then Buy a licence.",
            "2. After you pay, a licence code (starting PL-) arrives by email. Choose Enter a licence key, paste the code and click Activate."),

        new("Getting started", "Cancel my purchase and refund", "cancel refund money back purchase 21 days payment",
            "You can cancel your purchase within 21 days of buying and get a refund. Refunds are made by Polar, the payment provider that sells DrasaLix for us (merchant of record), not by Calmenix. Under Polar's policy the payment fees on the original purchase are not returned, so the refund is what you paid minus those fees; the exact amounts are shown before you confirm anything.",
            "Polar's refund policy: https://polar.sh/docs/features/refunds  ·  Polar's fees: https://polar.sh/docs/merchant-of-record/fees",
            "1. Deactivate the licence: File → About → Licence → Deactivate this licence.",
            "2. Choose File → About → Licence → Cancel my purchase and refund…, and paste your licence code (from the purchase email).",
            "3. Check the amounts, then choose Cancel my purchase and refund.",
            "4. A confirmation code is emailed to the address you bought with. Type it in to finish. You get 3 tries; after 3 wrong codes the licence is locked for 24 hours.",
            "! After the refund your licence stops working for good. The money reaches your original payment method as Polar and your bank process it, usually within about 5 to 10 business days.",
            "! If the computer that holds the licence is not available, first move the licence to the computer you are on (Enter a licence key, then take it over with the emailed code) and deactivate it there."),

        new("Getting started", "Software updates", "update upgrade new version download install check latest",
            "DrasaLix tells you when a newer version exists: a quiet note appears under the ribbon with what is new and an Update now button. It never installs anything until you press it.",
            "1. Choose Update now (or File → About → Updates → Update now). DrasaLix asks about unsaved work first, then downloads the new version from Calmenix with a progress note; press Cancel to stop.",
            "2. DrasaLix checks the download against the fingerprint in Calmenix's signed notice, replaces itself and starts again. Your documents, recent files, settings, your licence and your acceptance of the terms are kept. If anything does not check out, nothing is changed and you keep working in the current version.",
            "On a Mac the previous version is kept in DrasaLix's data folder (Updates/previous) as a one-version backup. If this copy was not installed the normal way (or on Linux), the button says Download… and opens the download page instead.",
            "File → About → Updates also has Check now, and a tick box to switch off the check that DrasaLix makes once a day when it starts (it sends only the version you have, never your documents). The ✕ on the note hides it until a still newer version comes out; an important update comes back at the next start.",
            "! Your first install may show the \"untrusted program\" warning (see \"If your computer says DrasaLix is untrusted\"); an update made from inside DrasaLix does not repeat it."),

        new("Getting started", "If your computer says DrasaLix is untrusted", "install warning untrusted smartscreen gatekeeper unidentified developer unknown publisher blocked run anyway open anyway",
            "DrasaLix is not signed yet: software companies buy a digital ID (a code-signing certificate) that tells your computer who made a program, and Calmenix is getting its own now. Until then your computer may warn that DrasaLix is untrusted or from an unknown publisher when you install or first start it. This is normal for new software and does not mean anything is wrong with DrasaLix. You can go ahead and run it.",
            "Windows:",
            "1. When \"Windows protected your PC\" appears, choose More info.",
            "2. Choose Run anyway.",
            "If Windows says Smart App Control blocked DrasaLix, there is no Run anyway: that computer runs only signed programs. Please don't switch Smart App Control off (Windows can't switch it back on without resetting the PC). A signed version of DrasaLix should be ready in a couple of weeks; write to help@desk-support.example and we will tell you as soon as it is.",
            "Mac:",
            "1. If you used the install script that came with DrasaLix, it clears the warning for you and opens the app.",
            "2. If macOS says it cannot verify DrasaLix, choose Done, then open System Settings → Privacy & Security, scroll to the message about DrasaLix and choose Open Anyway. Confirm with your password.",
            "! Only run installers you downloaded from the DrasaLix website. If you are unsure, write to help@desk-support.example."),

        new("Getting started", "Uninstall DrasaLix", "uninstall remove delete app trash",
            "1. Choose File → About → Uninstall, then Uninstall DrasaLix.",
            "2. Confirm, and choose whether to keep the recovery copies, recent files and settings.",
            "On Windows this starts the uninstaller (Settings → Apps and the Start menu entry \"Uninstall Drasalix\" run the same one). On Mac the app moves to the Trash and its Dock shortcut is removed.",
            "Uninstalling does not remove the small record of when your free trial started. It is kept on purpose, so reinstalling does not start a new trial; it is not a document and holds no personal information.",
            "! Your documents (.lish) and your original .pub files are never touched."),

        new("Getting started", "Start a new publication", "new blank page size letter a4 labels",
            "1. Choose File → New.",
            "2. Pick a blank page size (Letter, A4, postcard, business card…), a sheet of mailing labels, or a starter design (event flyer, tri-fold brochure, newsletter, business card, poster, certificate, invitation, calendar, weekly bulletin, menu, school or church newsletter, church bulletin, order of service, greeting card, planner, birthday invitation, student of the month).",
            "A starter design comes with sample words and drawn pictures: click a text box to type over the words, and replace a picture with your own (Insert → Pictures, then delete the drawn one).",
            "To change the size later, use Page → Size or Orientation."),

        new("Getting started", "Templates: save, import and use them", "template templates import publisher save as template my templates category",
            "File → New → My templates holds your own templates, in categories, with a picture of each.",
            "* To make one: open or design a publication and choose File → Save as Template (also under File → Info). Give it a name and a category.",
            "* To bring in Publisher templates: File → New → Import Publisher Templates… and pick the .pub files, or Import a Folder… for a whole folder. On Windows, Import Publisher's Own Templates finds the ones Publisher kept for you.",
            "* To use one: click it. You get a new, untitled publication; save it under its own name. The template itself never changes.",
            "* Right-click a template to rename it, move it to another category or delete it."),

        new("Getting started", "Find your way around", "ribbon tabs tools format pane mini toolbar status zoom",
            "* The tabs at the top hold the commands: Home for text and objects, Edit for undo, clipboard, find and select, then Insert, Page, Mail Merge and View.",
            "* When you select a text box, shape, picture or table, a tools tab for it appears on the right of the tabs. After you insert an object, its tools tab opens by itself.",
            "* Select text with the mouse and a small toolbar appears above it with font, size, bold, colour and alignment.",
            "* The Pages pane on the left shows every page; click one to go to it.",
            "* The Format pane opens on the right when you select something: exact position, size and paragraph settings. Drag its left edge to resize it; the ✕ closes it until the next selection.",
            "* Bottom right: the zoom slider. Ctrl+mouse wheel zooms; Ctrl+Shift+L shows the whole page."),

        new("Text", "Add and edit text", "text box type draw typing caret select",
            "1. Choose Home → Draw Text Box (Ctrl+T) and drag on the page.",
            "2. Type. Press Esc when you are done.",
            "To change existing text, click inside its box and type. Double-click selects a word; triple-click selects a paragraph; Ctrl+A selects all the text of the box.",
            "To move a text box, drag it by its edge. Clicking inside it is for typing.",
            "! A red \"A…\" mark under a box means some text does not fit. Make the box bigger, link it to another box, or use Text Fit."),

        new("Text", "Format text", "font size bold italic underline colour color strikethrough superscript subscript spacing painter",
            "Select the text (or select the whole box by its edge), then use the Font group on Home or on the Text Box Tools tab:",
            "* Font and size. You can type a size such as 13 or 10.5 into the size box and press Enter.",
            "* Bold (Ctrl+B), italic (Ctrl+I), underline (Ctrl+U), font colour.",
            "* Strikethrough, superscript (x²) and subscript (x₂).",
            "* AV: the space between letters, from Very Tight to Very Loose.",
            "* Ctrl+] and Ctrl+[ make the text one size larger or smaller.",
            "To copy a look from one place to another: click in the text that looks right, choose Edit → Format Painter, then select the text to change (or click a word)."),

        new("Text", "Paragraphs: alignment, spacing, lists and tabs", "align center justify line spacing indent bullets numbering numbered list tabs tab stops",
            "* Align left, centre, right or justify: the four buttons in the Paragraph group (Ctrl+L, Ctrl+E, Ctrl+R, Ctrl+J).",
            "* Line spacing: Home → Line spacing.",
            "* Bullets and numbering: the bullet button and the \"1.\" button. Numbers follow as you add or remove paragraphs.",
            "* Indent: the two indent buttons move the paragraph in or out by a quarter inch.",
            "* Tab stops: Home → Tabs…, then type the positions in inches, for example 1, 2.5, 4. Without tab stops, the Tab key goes to the next half inch.",
            "* Space before and after a paragraph, and exact indents: the Format pane on the right."),

        new("Text", "Make text fit its box", "text fit shrink overflow best fit autofit columns vertical",
            "Select the text box, then on the Text Box Tools tab choose Text Fit:",
            "* Shrink Text on Overflow makes the text just small enough to fit.",
            "* Best Fit sizes the text to fill the box.",
            "Both act once, when you choose them; they do not keep adjusting while you type.",
            "On the same tab you can set columns inside the box and align the text to the top, middle or bottom."),

        new("Text", "Continue a story in another text box", "link linked text boxes overflow chain flow break",
            "1. Select the text box whose text does not fit.",
            "2. On the Text Box Tools tab choose Create Link.",
            "3. Click an empty text box. The text flows on into it.",
            "Text moves between the linked boxes as you type or resize them. Break stops the story at the selected box; the text that had flowed on stays in the earlier boxes.",
            "! The box you link to must be empty and not already part of another story.",
            "To tell readers where a story goes on, select a box of the story and choose Continued on the Text Box Tools tab: \"Continued on page N\" goes under the box and \"Continued from page N\" above the next one. The page numbers follow the story when pages move, and the notice disappears if the story is broken. The notices are small text boxes you can restyle or move."),

        new("Text", "Hyperlinks", "link hyperlink web address email url",
            "1. Select the text that should be the link.",
            "2. Choose Insert → Hyperlink (Ctrl+K) and type the address, for example www.example.org or name@example.org.",
            "To change or remove a link, click inside it and press Ctrl+K again."),

        new("Text", "Check spelling", "spelling spell check dictionary red underline misspelled",
            "Words the checker does not know are underlined in red as you type.",
            "1. Right-click an underlined word.",
            "2. Pick the right spelling, or choose Ignore All, or Add to Dictionary to teach it the word.",
            "! The checker knows English. Names it has never seen are left alone when they start with a capital inside a sentence.",
            "View → Spelling turns the underlines on or off."),

        new("Text", "Find and replace", "find replace search",
            "Press Ctrl+F (or Edit → Find) to find text in the whole publication, text boxes and tables alike. Edit → Replace (Ctrl+H) opens the same window, where you can replace one match or all of them."),

        new("Text", "Replace text in many publications at once", "replace in files folder many batch change year date name archive teacher find all publications",
            "For a whole folder of publications (a year of newsletters, a class's certificates): change a date, a name or a word in all of them in one go.",
            "1. Choose Edit → Replace in Files.",
            "2. Choose the folder (and tick Include sub-folders to look in the folders inside it). Type what to find and what to put instead.",
            "3. Click Find in Files. DrasaLix lists every publication that has the text, with a few quotations so you can recognise the places (the text is shown in [brackets]).",
            "4. Untick any publication you do not want changed, check the folder for the new copies, and click Replace in Ticked Files.",
            "Your originals are never changed. Every changed publication is saved as a new DrasaLix document (.lish) in the folder you chose (DrasaLix replaced, inside your folder, to start with), in the same sub-folders, and an existing file is never overwritten. A Publisher .pub file stays exactly as it was. Open the new copies as usual.",
            "* Match case and Whole words only work as in Find and Replace. Text in text boxes, tables and master pages (headers and footers) is changed; pictures are not.",
            "* A file that cannot be read (damaged, or open in another program) is listed and skipped; the others carry on. Stop ends the run, and the copies already made stay.",
            "* During the free trial, changing a publication uses one of its different files, as editing it would."),

        new("Text", "Paste text from Word, a web page or an email", "paste clipboard formatted copy word browser",
            "Copy the text in the other program, click where it should go in a text box, and press Ctrl+V. Bold, italic, underline, colours, sizes, fonts and links come along.",
            "With nothing being typed, pasted text arrives in a new text box in the middle of the page."),

        new("Pictures and shapes", "Park things beside the page (the scratch area)", "scratch area pasteboard holding area park off page outside sort spare shared",
            "The outlined box marked ScratchSpace, to the right of the page, is the scratch area: somewhere to keep pictures and text you may want later, without them printing. It is half an inch from the page, three inches wide and as tall as the page, and it is always there.",
            "* Drag any object off the page, completely. If you let go outside the box, it settles into the nearest place inside it. It stays there, and it shows beside every page, so you can park a picture while you are on page 2 and use it on page 9.",
            "* To use it, go to the page and drag it onto the page. It lands on the page you are looking at.",
            "* Whatever is in the scratch area is never printed, saved as PDF or exported. It is saved with your publication, and Undo covers it.",
            "* An object that is even partly on the page stays on the page and prints what is on it. The Design Validator points out any such object that hangs off the edge.",
            "* The scratch area is not shown on master pages."),

        new("Pictures and shapes", "Make text flow around a picture or shape", "text wrap wrapping around square top bottom picture shape gap newsletter flow",
            "A picture, shape, table or text box can push the text of text boxes behind it out of the way, so text flows around it.",
            "1. Click the picture (or shape), then choose Text Wrap on its Format tab (Picture Tools, Drawing Tools or Text Box Tools), or use the Text wrapping section of the Format pane.",
            "2. Choose Around to keep the text clear of the object on every side, or Top and Bottom to stop the text above the object and start it again below it. None lets text run over or under it.",
            "3. Choose a Gap to set how close the text may come: from touching to half an inch.",
            "Move, resize, rotate or delete the object and the text flows again at once. Undo takes the wrap back too.",
            "* Only text boxes behind the object (further back in the stacking order) flow around it: bring the picture forward if the text does not move. A picture that covers most of a text box is treated as its background and does not push the text.",
            "* It works for text in several columns as well as in one.",
            "* Pictures that wrap text in a Publisher file keep doing so, and now the text follows them when you move them."),

        new("Pictures and shapes", "Add a picture", "picture image photo insert paste drop drag",
            "* Insert → Pictures, then choose the file; or",
            "* drag picture files from a folder onto the page; or",
            "* copy a picture in another program and press Ctrl+V.",
            "Drag a corner to resize it (it keeps its shape); drag it by the middle to move it; drag the green dot to turn it."),

        new("Pictures and shapes", "Crop, replace and frame a picture", "crop change picture border flip",
            "Select the picture; the Picture Tools tab appears.",
            "* Crop: drag the black handles inwards to cut the picture, then choose Crop again.",
            "* Change Picture: swaps in another file and keeps the place and size.",
            "* Picture Border and Weight: a line around the picture.",
            "* Arrange → Rotate: turn by 90° or flip."),

        new("Pictures and shapes", "Draw shapes", "shape rectangle arrow line callout fill outline format",
            "1. Choose Insert → Shapes and pick one.",
            "2. Drag on the page. Hold Shift to keep it square (lines: to keep them level or at 45°). A single click places it at a standard size.",
            "With the shape selected, the Drawing Tools tab has Shape Fill, Shape Outline and line Weight. Double-click a shape (or choose Format Shape) for gradients, transparency, dashes and arrowheads."),

        new("Pictures and shapes", "Choose colours", "colour color palette fill more colours hex",
            "Every colour button opens the same palette: a row of base colours with lighter and darker steps under each, standard colours, the colours already used in this publication, and the ones you picked recently.",
            "More Colours… opens a full colour picker. No Colour removes a fill or line."),

        new("Tables", "Add a table and type in it", "table insert cells tab row grows",
            "1. Choose Insert → Table and set the number of rows and columns.",
            "2. Click in a cell and type. Tab goes to the next cell, Shift+Tab to the one before.",
            "A row grows taller when its text needs more lines."),

        new("Tables", "Change a table", "table insert delete row column merge split shading width height resize",
            "Click in a cell; the Table Tools tab appears. The same commands are on the right-click menu.",
            "* Insert Above / Below / Left / Right adds a row or column next to the cell.",
            "* Delete removes the rows or columns of the selected cells, or the whole table.",
            "* To select several cells, drag from one cell to another.",
            "* Merge Cells joins the selected cells; Split Cells undoes a merge.",
            "* Shading colours the selected cells.",
            "* Drag a line between two columns or rows to make them wider or taller.",
            "To move or resize the whole table, press Esc and use its edge and handles."),

        new("Arranging objects", "Select, move, resize and rotate", "select move resize rotate nudge handles duplicate delete",
            "* Click an object to select it. Shift-click adds more; or drag a box around several in empty space.",
            "* Drag to move. The arrow keys nudge by a tenth of an inch (with Alt: by one screen dot).",
            "* Drag a handle to resize. Shift keeps the proportions of shapes and text boxes; pictures keep theirs anyway.",
            "* Drag the green dot to rotate; Shift turns in 15° steps.",
            "* Ctrl+D duplicates; Delete removes; Ctrl+Z undoes. All of these are on the Edit tab too."),

        new("Arranging objects", "Order, align and group", "bring forward send backward front back align distribute group ungroup",
            "The Arrange group is on Home and on every tools tab:",
            "* Bring Forward and Send Backward (and to Front / to Back) decide what lies on top.",
            "* Align lines objects up with each other. With one object selected, it lines up with the page.",
            "* Distribute spaces three or more objects evenly.",
            "* Group makes several objects move as one (Ctrl+Shift+G); Ungroup separates them (Ctrl+Shift+U)."),

        new("Arranging objects", "Rulers and guides", "ruler guide margin snap layout",
            "* View → Rulers shows rulers in inches along the top and left.",
            "* Drag from a ruler onto the page to make a green ruler guide. Drag it to move it; drag it back off the page to remove it.",
            "* Page → Margins sets the blue margin guides.",
            "Objects snap to guides, margins, the page edges and centre, and to each other while you drag. Guides never print. View → Guides hides them."),

        new("Pages", "Add, delete and reorder pages", "page insert delete move pages pane",
            "* Insert → Page adds a page before or after the current one, or a copy of the current page (Duplicate This Page; also the Duplicate button above the Pages pane). A story that runs over several pages is cut at the copied page: its boxes there keep the text they show.",
            "* Page → Delete removes the current page.",
            "* Page → Move (or the arrows under the Pages pane) changes the order.",
            "PageDown and PageUp go to the next and previous page."),

        new("Pages", "Page size, orientation and margins", "page setup size orientation portrait landscape margins",
            "The Page tab has Orientation (portrait or landscape), Size (Letter, A4… and mailing labels) and Margins. The small arrow in the corner of the Page Setup group opens exact sizes.",
            "! The size applies to every page of the publication."),

        new("Pages", "Page numbers, headers and footers", "page number header footer master every page",
            "Things that repeat on every page live on the master page.",
            "* Insert → Page Number puts the number at the bottom or top of every page. There is one position at a time: choosing another moves the number there. Remove Page Numbers takes it off every page.",
            "* At the Cursor puts a number inside the text you are typing, such as a footer that reads \"Page 3 of our newsletter\". That number is part of your text and stays until you delete it.",
            "* A footer and a page number in the same place each get their own line.",
            "* Insert → Header or Footer opens the master page with a text box ready: type what should appear on every page.",
            "* View → Master Page (Ctrl+M) shows the master page so you can move or format these; View → Normal goes back.",
            "On the master page the number shows as «#»; on each page it shows that page's number."),

        new("Mail merge and labels", "Merge names and addresses into a publication", "mail merge recipients excel csv fields address block preview",
            "1. Mail Merge → Select Recipients → Use an Existing List, and choose an Excel workbook (.xlsx) or a CSV file. The first row must hold the column names.",
            "2. Click in a text box where a detail should go, then Insert Merge Field and pick the column. It appears as «Name». Address Block inserts a whole address.",
            "3. Preview Results shows real details in place of the fields; the arrows step through the recipients.",
            "4. Finish & Merge → Merge to Printer prints one copy per recipient; Merge to PDF saves them all as one print-ready PDF; Merge to New Publication makes a publication with every recipient's pages to check first.",
            "* File → New has mail merge starters (business card, certificate, name badge, address labels) with the fields already placed. When you connect a list, fields take the names of matching columns (\"Given name\" for «First Name», say); the rest you can replace by hand.",
            "* Preview Sheet (in the Preview Results group) shows each printed sheet with every label or page filled in.",
            "* Edit Recipient List lets you leave people out.",
            "! If you change the list in Excel and save it, DrasaLix reads it again when you come back."),

        new("Mail merge and labels", "Print address labels", "labels avery sheet mailing",
            "1. File → New → Mailing labels, and pick your label sheet (for example Avery 5160).",
            "2. The page is one label. Connect your list (Mail Merge → Select Recipients) and insert an Address Block.",
            "3. File → Print: each recipient goes on the next label of the sheet. If the first sheet is partly used, set the label to start on."),

        new("Mail merge and labels", "Catalogue: several records on one page", "catalogue catalog merge product sheet directory price list several records per page grid repeat",
            "A catalogue puts several records on each page: product sheets, member directories, price lists, photo directories.",
            "1. Connect your list (Mail Merge → Select Recipients).",
            "2. Choose Mail Merge → Catalogue Area. Set how many records go across and down, the gaps between them, and where the area sits on the page. The cells are outlined in orange; the first (top-left) cell is tinted.",
            "3. Design the first cell only: put «fields» in a text box there (Insert Merge Field), and pictures (Picture Field). Anything outside the first cell, such as a heading, the logo or page numbers, appears on every page.",
            "4. Preview Sheet shows every page with the cells filled; Finish & Merge prints, makes a PDF, or makes a new publication you can still adjust by hand. Pages are added as the records need them.",
            "* A field outside the cells (a heading with «Category», say) takes the value of the first record on that page.",
            "* Pages before the catalogue page (a cover) and after it (an order form) print once.",
            "* To go back to one copy per record, choose Catalogue Area → Remove Area. A catalogue area and label sheets can't be used together."),

        new("Mail merge and labels", "Picture fields: each record's own picture", "picture field photo image merge per record product photo",
            "A picture field shows a different picture for each record, for photo directories, product sheets or name badges with photos.",
            "1. In your list, add a column with each picture's file: a full path (C:\\Photos\\anna.jpg) or a path from the list's folder (photos/anna.jpg).",
            "2. Choose Mail Merge → Picture Field → Insert a «column» picture. A grey placeholder appears; move and size it like any picture.",
            "3. To use a picture already on the page instead, select it, then Picture Field → This picture comes from «column».",
            "4. Preview Sheet and Finish & Merge show each record's picture. If a file can't be found, DrasaLix says which and keeps the placeholder; an empty cell in the list leaves no picture."),

        new("Printing and sharing", "Print", "print printer copies two-sided duplex booklet preview pages per sheet",
            "1. Choose File → Print (Ctrl+P). The preview shows each sheet as it will come out.",
            "2. Choose the printer, the number of copies and which pages.",
            "3. Choose how pages sit on the paper: one per sheet, several copies of a page per sheet (business cards), several pages per sheet, a side-fold booklet, or labels.",
            "4. Choose one-sided or two-sided. If your printer cannot turn the paper itself, \"manual two-sided\" prints the fronts, waits while you put the stack back, then prints the backs.",
            "5. Choose Print.",
            "You can also open the result in your PDF viewer or save it as a PDF from the same page."),

        new("Printing and sharing", "Export to PDF, Word, PowerPoint or pictures", "export pdf word docx powerpoint pptx png share email",
            "File → Export offers:",
            "* PDF: a fixed copy for email, a print shop or an archive.",
            "* Word document: editable in Word; the layout may shift.",
            "* PowerPoint: one slide per page.",
            "* PNG pictures: one picture per page, for the web and social media.",
            "To convert many files at once choose Convert Several Publications, pick the .pub or .lish files, the format and a folder. Each file becomes one file in the folder, a name already used gets a number (nothing is overwritten), the originals are not changed, and a file that cannot be read is listed at the end while the rest carry on."),

        new("Printing and sharing", "Preview your design while you work", "preview view clean pages design second window zoom spread",
            "Choose View → Preview (or Ctrl+Shift+P, or the Preview button at the top left) to open a separate window that shows every page as it will print: no boundaries, guides or handles, master pages applied, linked text flowed.",
            "Leave it open beside the editor: it redraws a moment after each change.",
            "* Zoom: Fit page, Fit width, or a percentage. Two pages shows facing pages side by side.",
            "* Export PDF… saves the print-ready PDF; Print… goes to the Print page.",
            "A publication with more than 80 pages shows the first 80 in the preview."),

        new("Printing and sharing", "Check the publication before printing", "design validator problems off page overflow low resolution missing font fix",
            "The status bar at the bottom of the window always shows how many design problems the publication has. Click it to open the Design Validator, or choose Design Validator on the Home tab. The Print and Export pages also mention any problems before you print.",
            "1. Open the Design Validator: click the count in the status bar, or Home → Design Validator.",
            "2. Read the list: objects off the page or too near its edge, text that does not fit its box, empty boxes, hidden objects, low-resolution or stretched pictures, and fonts this computer does not have.",
            "3. Go to shows the item on the page; Fix puts it right where a fix is offered; Ignore sets it aside.",
            "The list follows your edits. Tick Commercial printing checks for the stricter rules a print shop applies, and set the print shop's spec there: the bleed and the picture resolution they ask for."),

        new("Printing and sharing", "Fonts: which are missing and replacing one", "fonts missing substitute replace embedded",
            "File → Info → Fonts lists every font used, with the text boxes that use it and whether this computer has it.",
            "A font that is not on this computer is shown with a stand-in, so lines may break differently from Publisher. Either install the font, or select it in the list, choose a font you have, and click Replace: every use changes at once (Undo takes it back).",
            "! PDFs, printing and the commercial printer package always embed the fonts used, so they look the same on any computer. A DrasaLix document keeps font names, not font files."),

        new("Printing and sharing", "Save for a photo printing service", "photo printing jpeg png tiff 300 dpi kiosk",
            "1. Choose File → Export → Photo Print Files.",
            "2. Pick JPEG (what photo services and kiosks take), PNG, or TIFF (what some photo labs prefer), then the folder.",
            "Each page becomes one picture at 300 dots per inch, named after the publication and the page number."),

        new("Printing and sharing", "Spot colours (special inks)", "spot colour pantone separation plate ink commercial printer",
            "1. Choose Page → Spot Colours.",
            "2. Add a spot colour: give it the ink's name (PANTONE 300 C, for example), click the swatch to pick how it shows on screen, and set the C, M, Y, K inks that stand in for it when it cannot be printed as itself.",
            "3. Fill or outline objects with it: every colour drop-down now has a Spot Colours row.",
            "* Spot colours belong to the publication and are saved in its .lish file. DrasaLix also remembers the ones you OK on this computer: in a new publication, open Spot Colours and choose My saved colours to add them again. Forget a Saved Colour removes one from that list.",
            "In the commercial printer PDF, objects coloured exactly the spot colour use a Separation colour space with the ink's name, so the print shop can make a plate for it; the separations PDF shows that plate. Lighter steps, gradients and pictures are process colours, not the ink."),

        new("Printing and sharing", "Send a publication to a print shop", "commercial printer print shop pack and go pdf zip quality press cmyk icc profile pdf/x separations",
            "1. Choose File → Export → Print Shop Package.",
            "2. Choose the quality the printer asked for: Commercial Press or High Quality Printing for a press or copy shop, Standard or Minimum Size for smaller files.",
            "3. Keep the DrasaLix document ticked if the printer may need to make corrections, and .zip to get one file to send.",
            "4. Choose the bleed (usually ⅛ inch) and keep the crop and registration marks on; the Design Validator's commercial checks tell you which objects should run into the bleed.",
            "5. Choose the colours: CMYK through the print shop's ICC profile (Windows comes with SWOP, FOGRA and Japan Color profiles; macOS with a generic one; or pick the file the shop sent), CMYK by formula, or RGB to leave the conversion to the printer. Black text stays pure black ink either way.",
            "6. Tick PDF/X to get PDF/X-1a (or PDF/X-4 when the file uses transparency) with the profile embedded as the output intent, trim and bleed boxes on every page, and no links. Tick separations for a second PDF with one greyscale page per ink (C, M, Y, K and each spot colour), named by page labels.",
            "7. Choose the folder. You get the print-ready PDF (fonts embedded, each page at trim size plus bleed, marks outside), the separations if asked for, the document, and a READ ME for the printer listing fonts, size, page count, colours, standard, spot inks and anything the Design Validator found.",
            "! Ask your print shop to run the PDF through its own preflight before a job goes to press: DrasaLix checks the PDF/X structure itself but has not been verified with a preflight tool.",
            "! Separations knock out (an object without an ink paints white on that plate); nothing overprints or traps. Rich black is what the profile gives; pure black objects print as K only."),

        new("Help and shortcuts", "Keyboard shortcuts", "keyboard shortcuts keys",
            "* Ctrl+O open, Ctrl+S save, Ctrl+Shift+S save as, Ctrl+N new, Ctrl+P print",
            "* Ctrl+Z undo, Ctrl+Y redo",
            "* Ctrl+X cut, Ctrl+C copy, Ctrl+V paste, Ctrl+D duplicate, Ctrl+A select all",
            "* Ctrl+B bold, Ctrl+I italic, Ctrl+U underline, Ctrl+] larger, Ctrl+[ smaller",
            "* Ctrl+L left, Ctrl+E centre, Ctrl+R right, Ctrl+J justify",
            "* Ctrl+K hyperlink, Ctrl+F find, Ctrl+H replace",
            "* Ctrl+T draw a text box, Ctrl+M master page",
            "* Ctrl+Shift+G group, Ctrl+Shift+U ungroup, Ctrl+Shift+F bring to front, Ctrl+Shift+B send to back",
            "* Ctrl+plus and Ctrl+minus zoom, Ctrl+Shift+L whole page, PageUp / PageDown previous / next page",
            "* Esc stops typing or cancels a tool; Enter starts typing in a selected text box; F1 opens this guide"),

        new("Help and shortcuts", "About DrasaLix, what's new and updates", "about version what's new release notes updates licence terms third-party",
            "File → About shows the version you have and when it was released, What's new in each version, a link to check for updates, the licence agreement, the terms of service and the third-party notices.",
            "When you report a problem, the version shown there is the one to mention."),

        new("Help and shortcuts", "If something goes wrong", "problem crash report recovery log support lost work",
            "* Lost work after a problem? File → Help → Open Recovery Folder holds copies of unsaved work, saved every two minutes.",
            "* Something looks wrong or does not work? File → Help → Report a Problem… sends us your description with a screenshot and the app's log. You can attach the publication too.",
            "* A .pub file will not open? If it opens in Publisher, please send it to us with Report a Problem so we can make it work.")
    ];
}
