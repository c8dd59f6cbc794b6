/*
 * Builds and caches card image sources at the current card size: one per card code in a fresh
 * deck, plus fixed pools of empty-slot and card-back images handed out in rotation. PreparImages
 * (or PreparImagesAsync, which runs it on a background task and clears IsFinished meanwhile) must
 * finish before GetCard, GetEmptyCard or GetBackCard are used. The static methods turn names into
 * platform-specific file paths, prefixing "Images/" on UWP.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using com.LanlaTor.PokerSquares.Shared.Classes;
using Xamarin.Forms;

namespace com.LanlaTor.PokerSquares.Classes
{
    public class ImageHelper
    {
        /// <summary>
        /// False only while PreparImagesAsync is running; callers can poll it because that method
        /// cannot be awaited.
        /// </summary>
        public bool IsFinished { get; set; }
        public bool IsOrientationPortrait { get; }

        /// <summary>
        /// Keyed by card code; filled by PreparImages.
        /// </summary>
        private Dictionary<string, ImageSource> dicImgDeck = new Dictionary<string, ImageSource>();
        private List<ImageSource> listImgEmpty = new List<ImageSource>();
        private List<ImageSource> listImgBack = new List<ImageSource>();

        private int maxEmptyCards = 52;
        /// <summary>
        /// Positions start at -1 so the first Get call returns index 0.
        /// </summary>
        private int imgEmptyPos = -1;
        private int maxBackCards = 52;
        private int imgBackPos = -1;

        public ImageHelper(int maxEmptyCards, int maxBackCards, bool isOrientationPortrait)
        {
            this.maxEmptyCards = maxEmptyCards;
            this.maxBackCards = maxBackCards;
            IsOrientationPortrait = isOrientationPortrait;
            IsFinished = true;
        }

        public async void PreparImagesAsync()
        {
            IsFinished = false;
            // PreparImages runs on a background task, so the collections change off the calling
            // thread.
            await Task.Factory.StartNew(() => { PreparImages(); });
            IsFinished = true;
        }

        public ImageSource GetCard(string code)
        {
            ImageSource img;
            // Returns null for an unknown code or before PreparImages has run.
            if (dicImgDeck.TryGetValue(code, out img))
                return img;

            return null;
        }

        public ImageSource GetEmptyCard()
        {
            // Round robin through the pool: with maxEmptyCards 3, calls return indexes 0, 1, 2, 0.
            // This needs the list already filled and maxEmptyCards of at least one, or the indexer
            // throws.
            if (++imgEmptyPos >= maxEmptyCards)
            {
                imgEmptyPos = 0;
            }
            return listImgEmpty[imgEmptyPos];
        }

        public ImageSource GetBackCard()
        {
            if (++imgBackPos >= maxBackCards)
            {
                imgBackPos = 0;
            }
            return listImgBack[imgBackPos];
        }

        public void PreparImages()
        {
            var deck = new Deck();
            deck.CreateDeck();

            // Clearing first lets PreparImages run again, for example after the card size changes;
            // Dictionary.Add would throw on a repeated code otherwise.
            dicImgDeck.Clear();
            listImgBack.Clear();
            listImgEmpty.Clear();

            foreach (var card in deck.PeekCardList)
            {
                // Adding Cards
                dicImgDeck.Add(card.Code, ImageHelper.GetSizedCard(card.Code + ".png"));
            }

            // Each slot gets its own ImageSource built from the same file name.
            for (var i = 0; i < maxEmptyCards; i++)
            {
                listImgEmpty.Add(GetSizedCard("Emptyslot.png"));
            }

            for (var i = 0; i < maxBackCards; i++)
            {
                listImgBack.Add(GetSizedCard("Backside.png"));
            }
        }

        public static int GetCardActualSize(int cardSize)
        {
            var size = 70;     // This is the default 

            // The first threshold the size reaches wins, so 245 gives 230, 100 gives 70 and 40
            // gives 32; every branch assigns, so the initial 70 is never returned as is.
            if (cardSize >= 260)
                size = 254;
            else if (cardSize >= 240)
                size = 230;
            else if (cardSize >= 200)
                size = 190;
            else if (cardSize >= 190)
                size = 180;
            else if (cardSize >= 180)
                size = 170;
            else if (cardSize >= 150)
                size = 140;
            else if (cardSize >= 120)
                size = 110;
            else if (cardSize >= 80)
                size = 70;
            else if (cardSize >= 52)
                size = 48;
            else
                size = 32;

            return size;
        }

        public static string GetImage(string imageName)
        {
            if (Device.RuntimePlatform == Device.UWP)
            {
                return $"Images/{imageName}";
            }
            return imageName;
        }

        public static string GetSizedCard(string cardName)
        {
            // Reads Globals.CardActualSize at call time: with 110 and "Backside.png" this gives
            // "Size110_Backside.png", or "Images/Size110_Backside.png" on UWP.
            var filename = $"Size{Globals.CardActualSize}_{cardName}";

            if (Device.RuntimePlatform == Device.UWP)
            {
                return $"Images/{filename}";
            }
            return filename;
        }

    }
}
