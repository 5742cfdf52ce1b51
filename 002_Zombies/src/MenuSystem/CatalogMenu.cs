/*
 * Shows a gallery of event cards whose images load on a background thread. LoadCards builds each
 * card and its texture, then adds it to PendingCards under cardsLockObject. On the UI side a
 * repeating 50 ms timer, ticked from update, moves one pending card per tick into the scroll
 * panel, and the first card added is selected into the detail panel. Each update also waits up to
 * 5 ms for the loader thread and drops the reference once it has finished. Back sets a flag that
 * stops the loader after its current card. hasLoaded must run before update, because it creates
 * the lists the timer and the thread use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Belvefen.Zombies.Rendering;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FengShui;

namespace Belvefen.Zombies.MenuSystem
{
  class CatalogMenu : DefaultMenu
  {
    Thread loadingThread;
    /// <summary>
    /// Card definitions loaded once in the constructor; the thread reads them by index.
    /// </summary>
    List<EventCardData> CardData;
    /// <summary>
    /// Cards already placed in the panel; a card's index here is also its panel item's name.
    /// </summary>
    List<EventCard> EventCards;
    /// <summary>
    /// Shared by the loader thread and the UI thread; reach it only while holding cardsLockObject.
    /// </summary>
    List<EventCard> PendingCards;
    EventCard currentCard;
    object cardsLockObject = new object();
    /// <summary>
    /// Longest time update blocks waiting for the loader thread each frame.
    /// </summary>
    TimeSpan LoadTime = TimeSpan.FromMilliseconds(5);
    /// <summary>
    /// Set on the UI thread and read by the loader, which checks it once per card.
    /// </summary>
    bool abortLoading = false;
    Belvefen.Zombies.Framework.Timer addCardTimer;

    public CatalogMenu( ZombiesMenuSystem menu, ContentManager content )
      : base( menu, content )
    {
      CardData = menu.Content.Load<List<EventCardData>>( "data/eventcards" );
      addCardTimer = new Belvefen.Zombies.Framework.Timer(TimeSpan.FromMilliseconds( 50 ));
      addCardTimer.Repeats = true;
      addCardTimer.Callback = AddNextCard;
    }

    public override void hasLoaded()
    {
      // Every visit gets fresh lists and a new loader thread, so cards from a previous visit are
      // not reused.
      abortLoading = false;
      EventCards = new List<EventCard>();
      PendingCards = new List<EventCard>();
      loadingThread = new Thread( LoadCards );
      loadingThread.Name = this + " Loading Thread";
      loadingThread.Start();
    }

    public override bool HandleBackKey()
    {
      if( loadingThread != null )
      {
        abortLoading = true;
      }
      return base.HandleBackKey();
    }

    private void LoadCards()
    {
      for( int i = 0; i < CardData.Count; ++i )
      {
        EventCardData data = CardData[i];
        EventCard card = new EventCard( null, data );
        string imageName = card.ImageName;
        // Content loads are serialized on the content manager object, so they don't overlap with
        // other code that takes the same lock.
        lock( parent.Content )
        {
          card.DetailImage = parent.Content.Load<Texture2D>( "eventcards/" + imageName );
        }
        lock( cardsLockObject )
        {
          PendingCards.Add( card );
        }
        // Checked after the card is queued, so a card already being loaded when back is pressed
        // still lands in PendingCards.
        if( abortLoading )
        {
          break;
        }
      }
    }

    public override void initialize()
    {
      base.initialize();
    }

    void AddCard( EventCard card, int index )
    {
      MenuItem scrollingPanel = itemsKeyed[ "scrollbox" ];
      MenuItem template = itemsKeyed[ "card" ];

      MenuItem newCardMenu = template.clone( this );
      newCardMenu.visible = true;
      // The index is stored as the item name so handleAction can parse it back into an EventCards
      // index.
      newCardMenu.name = index.ToString();
      newCardMenu.children[ "image" ].image = card.DetailImage;
      newCardMenu.children[ "image" ].imageSrcRect = ZombiesMenuSystem.CardSourceRect;
      newCardMenu.children[ "image" ].type = MenuItemType.TYPE_IMAGE;

      newCardMenu.prepare();
      newCardMenu.show();
      // Cards run left to right, each placed 20 units past the panel's current content width;
      // measure afterward updates that width for the next card.
      newCardMenu.x = scrollingPanel.contentSizeWidth + 20;
      scrollingPanel.children.Add( newCardMenu );
      scrollingPanel.measure();
    }

    void AddNextCard()
    {
      EventCard card;
      lock( cardsLockObject )
      {
        // Cards are only added while the menu is idle, and one card per timer tick, so they appear
        // one after another.
        if( state == STATE_IDLE && PendingCards.Count > 0 )
        {
          card = PendingCards[0];
          PendingCards.RemoveAt( 0 );
          AddCard( card, EventCards.Count );
          EventCards.Add( card );
          // Whichever card arrives first fills the detail panel, so the detail panel shows a card
          // as soon as the first one is added.
          if( currentCard == null )
          {
            SelectCard( card );
          }
        }
      }
    }

    void SelectCard( EventCard card )
    {
      //clear card highlight if needed.
      MenuItem scrollingPanel = itemsKeyed[ "scrollbox" ];
      // Every highlight is cleared first so only the newly selected card stays highlighted.
      for( int i = 0; i < scrollingPanel.children.Count; ++i )
      {
        scrollingPanel.children[ i ].children[ "highlight" ].hide();
      }

      for( int i = 0; i < EventCards.Count; ++i )
      {
        if( card == EventCards[ i ] )
        {
          string panelName = i.ToString();
          // The check guards against a card that is in EventCards but has no panel item with that
          // name.
          if( scrollingPanel.children.ContainsKey( panelName ) )
          {
            scrollingPanel.children[ panelName ].children[ "highlight" ].show(); //highlight
          }
          break;
        }
      }

      currentCard = card;
      MenuItem detailPanel = itemsKeyed[ "detail_card" ];
      detailPanel.children[ "image" ].image = currentCard.DetailImage;
      detailPanel.children[ "image" ].imageSrcRect = ZombiesMenuSystem.CardSourceRect;
      detailPanel.children[ "image" ].type = MenuItemType.TYPE_IMAGE;

      MenuItem titleMenu = detailPanel.children[ "name" ];
      titleMenu.children[ "large" ].visible = true;
      titleMenu.children[ "large" ].text = card.Title;
      titleMenu.measure();
      // If the title is wider than the slot in the large font, the small label is shown instead.
      if( titleMenu.children[ "large" ].contentSizeWidth > titleMenu.placement_width )
      {
        titleMenu.children[ "large" ].visible = false;
        titleMenu.children[ "small" ].visible = true;
        titleMenu.children[ "small" ].text = card.Title;
      }
      else
      {
        titleMenu.children[ "small" ].visible = false;
      }
      detailPanel.children[ "description" ].children[ "text" ].text = currentCard.Description;

      detailPanel.prepare();
      detailPanel.show();
    }

    public override void update( GameTime gameTime )
    {
      if( loadingThread != null )
      {
        // A timed join lets update poll the thread without freezing; once it returns true the
        // thread has ended and the reference is cleared.
        bool joined = loadingThread.Join( (int)LoadTime.TotalMilliseconds );
        if( joined )
        {
          loadingThread = null;
        }
      }

      addCardTimer.Update( gameTime );
      base.update( gameTime );
    }


    public override bool handleAction( MenuItem item, string action )
    {
      if( action == "select" )
      {
        // The item name is the index given in AddCard.
        int index = int.Parse( item.name );
        SelectCard( EventCards[ index ] );
        return true;
      }
      return base.handleAction( item, action );
    }
    public override void drawMenuItem( Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, MenuItem menuItem, float x, float y, float alpha, float scale, float rotation )
    {
      base.drawMenuItem( spriteBatch, menuItem, x, y, alpha, scale, rotation );
    }
  }
}
