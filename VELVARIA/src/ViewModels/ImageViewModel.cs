/*
 * Keeps one shared image view model per ImageAction and attaches those instances to receipt and
 * report view models as action icons. GetImage checks a static cache under a lock and builds the
 * entry on first request, so every caller asking for the same action gets the same object. The
 * private constructor maps the action to an image resource and a display name, and throws if the
 * action has no mapping. The static helpers add a Print entry to qualifying receipts and to every
 * report, and put a Storno entry at the front of a receipt's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;

namespace VELVARIA.ViewModels
{
    public class ImageViewModel
    {
        private static readonly object imagesLock = new object();
        /// <summary>
        /// Shared by all callers and read or written only inside imagesLock, so two first requests
        /// for one action cannot both reach Add, which would throw on the duplicate key.
        /// </summary>
        private static Dictionary<ImageAction, ImageViewModel> images = new Dictionary<ImageAction, ImageViewModel>();

        public static ImageViewModel GetImage(ImageAction actionType)
        {
            lock (imagesLock)
            {
                if (images.ContainsKey(actionType))
                {
                    return images[actionType];
                }

                // If the constructor throws for an unmapped action, nothing is added, so the cache
                // never holds a broken entry.
                ImageViewModel newImage = new ImageViewModel(actionType);
                images.Add(actionType, newImage);
                return newImage;
            }
        }   

        private ImageViewModel(ImageAction actionType)
        {
            ActionType = actionType;
 
            string imageSource = string.Empty;
            switch (actionType)
            {
                case ImageAction.Print:
                    imageSource = "printReceipt_svg";
                    ActionName = "Друк";
                    break;
                case ImageAction.Storno:
                    imageSource = "storno_svg";
                    ActionName = "Сторнування";
                    break;
            }
            // Any action the switch does not handle leaves the source empty and ends here.
            if (String.IsNullOrEmpty(imageSource))
            {
                throw new ArgumentException($"Argument 'imageName' is missing");
            }

            Image = WPFHelper.GetImage(imageSource);
        }

        public System.Windows.Media.ImageSource Image { get; }
        public ImageAction ActionType { get; }
        public string ActionName { get; }

        public static void CreateDefaultImages(ReceiptViewModel receipt)
        {
            // Reads MainHelper.Instance and discards the value, so only a side effect of that
            // property getter could matter here.
            _ = MainHelper.Instance;

            List<LANLARELCheckDocumentSubType> subTypes = new List<LANLARELCheckDocumentSubType>
            {
                LANLARELCheckDocumentSubType.CheckStorno,
                LANLARELCheckDocumentSubType.CheckGoods,
                LANLARELCheckDocumentSubType.CheckReturn,
                LANLARELCheckDocumentSubType.ServiceIssue,
                LANLARELCheckDocumentSubType.ServiceDeposit
            };

            // Print is offered only for SaleGoods receipts whose subtype is one of the five listed
            // above.
            if (receipt.Type == LANLARELCheckDocumentType.SaleGoods && subTypes.Contains(receipt.SubType))
            {
                receipt.Images.Add(GetImage(ImageAction.Print));
            }
        }
        public static void CreateDefaultImages(ReportViewModel report)
        {
            report.Images.Add(GetImage(ImageAction.Print));
        }
        public static void CreateStornoImage(ReceiptViewModel receipt)
        {
            // Index 0 puts Storno ahead of any Print entry that CreateDefaultImages already added.
            receipt.Images.Insert(0, GetImage(ImageAction.Storno));
        }
    }
}
