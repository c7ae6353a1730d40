/*
 * Gives operator-facing messages in two languages. Each property reads
 * Properties.Settings.Default.Language on every access and returns the Russian text only when the
 * value is exactly "RU". Any other value, including a different case or an empty string, gives the
 * English text. Since nothing is cached, a new setting value applies from the next read. Several
 * error texts ask the cashier to contact support with a photo of the guest's QR code.
 */
namespace Resto.Front.Api.SyveTor
{
    public static class StringsI18N
    {
        /// <summary>
        /// Shown when the order used for reading gifts holds more than one item; the Russian text
        /// also asks to remove the extra items.
        /// </summary>
        public static string NorvimexMoreThanOneItemInOrder
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "В заказе для считывания подарков находится более одной позиции. Удалите лишние";
                else return "More than one item in order. Should be only one";
            }
        }

        /// <summary>
        /// Confirms the plugin is ready to work.
        /// </summary>
        public static string PluginStarted
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "Модуль SyveTor готов к работе";
                else return "SyveTor plugin is ready to work";
            }
        }

        /// <summary>
        /// Error for a missing plugin configuration, with the support contact.
        /// </summary>
        public static string NoConfiguration
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "ОШИБКА! Модуль SyveTor не настроен. Обязательно напишите об этой ошибке в поддержку, приложив фото QR-кода гостя. Telegram: @HelpDeskSampleBot. WhatsApp: +7 (000) 000-00-00";
                else return "Error! SyveTor plugin is not configured. Please text to SyveTor support with attached photo of customer QR-code. Telegram: @HelpDeskSampleBot. WhatsApp: +7 (000) 000-00-00";
            }
        }

        /// <summary>
        /// The Russian text names an expired connector license or wrong payment type settings; the
        /// English text names only a license or payment type settings problem.
        /// </summary>
        public static string LPPaymentNotRegistred
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "ОШИБКА! Просрочена лицензия iiko connector или неверные настройки типа оплаты в iiko. Обязательно напишите об этой ошибке в поддержку, приложив фото QR-кода гостя. Telegram: @HelpDeskSampleBot. WhatsApp: +7 (000) 000-00-00";
                else return "Error! Problem with iiko connector license or with payment type settings. Please text to SyveTor support with attached photo of customer QR-code. Telegram: @HelpDeskSampleBot. WhatsApp: +7 (000) 000-00-00";
            }
        }

        /// <summary>
        /// The Russian text blames a missing Internet connection at the till and asks to tell the
        /// manager at once.
        /// </summary>
        public static string NoAnswerFromLP
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "ОШИБКА! У кассы нет подключения к Интернету. Немедленно сообщите управляющему об этом. Обязательно напишите об этой ошибке в поддержку, приложив фото QR-кода гостя. Telegram: @HelpDeskSampleBot. WhatsApp: +7 (000) 000-00-00";
                else return "Error! Problem with Internet connection. Please tell manager about it ASAP. Please text to SyveTor support with attached photo of customer QR-code. Telegram: @HelpDeskSampleBot. WhatsApp: +7 (000) 000-00-00";
            }
        }

        /// <summary>
        /// Success text after a gift QR code is accepted; both versions hold an escaped quoted
        /// phrase for the cashier to say to the guest.
        /// </summary>
        public static string GiftWasAdded
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "QR-код подарка успешно считан. Скидка применена. Баллы за этот заказ придут автоматически. Скажите гостю: \"Код считан, подарок добавлен в заказ, баллы за заказ придут в течение часа.\"";
                else return "QR-code is accepted. Discount applied. Points for this order will come automatically. Tell to the customer: \"QR - code is accepted, reward added to your order, you will receive bonus points within an hour\"";
            }
        }

        /// <summary>
        /// The English text adds the support contact, which the Russian text leaves out, and it
        /// also quotes what to say to the guest.
        /// </summary>
        public static string InternalError
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "Скажите гостю: \"Извините, получение подарков и баллов временно недоступно. Баллы вернуться в течение суток\". Если гость хотел получить подарок: \"Оставить эту позицию платной в заказе?\"";
                else return "Rewards and bonus points are temporarily unavailable. If the guest wanted to receive a reward, say: \"Sorry, receiving rewards is temporarily unavailable, bonus points will be returned within 24 hours. Keep this position as paid in the order?\" Please text to SyveTor support with attached photo of customer QR - code.Telegram: @HelpDeskSampleBot.WhatsApp: +7(000) 000-00-00";
            }
        }

        /// <summary>
        /// Composite format string with placeholders {0} and {1}. Example:
        /// string.Format(GiftMinSumError, "Coffee", 500) gives "You can't add the Coffee gift if
        /// order total is less than 500. ..."
        /// </summary>
        public static string GiftMinSumError
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "Нельзя добавить подарок {0} в заказ меньше {1}. Предложите гостю дозаказать на недостающую сумму";
                else return "You can't add the {0} gift if order total is less than {1}. Invite the customer to add something to the order to get right order total.";
            }
        }

        /// <summary>
        /// Prompt when only a QR code can be entered.
        /// </summary>
        public static string ReadQr
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "Пожалуйста, считайте QR-код";
                else return "Please, scan QR-code";
            }
        }

        /// <summary>
        /// Prompt when either a QR code or a digital code is accepted.
        /// </summary>
        public static string ReadQrDigital
        { 
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "Пожалуйста, считайте QR-код или введите цифровой код";
                else return "Please, scan QR code or enter digital code";
            }
        }

        /// <summary>
        /// Scan failure advice: change the scanner distance and make sure the code is visible.
        /// </summary>
        public static string QrFailed
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "QR-код не считан. Измените расстояние сканера до экрана. Убедитесь, что QR-код хорошо виден. Попробуйте снова";
                else return "QR code was not scanned. Change distance between scanner and screen. Make sure thar QR-code is clearly visible. And try again";
            }
        }

        /// <summary>
        /// A digital code was entered but was wrong.
        /// </summary>
        public static string DigitalFailed
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "ОШИБКА! Цифровой код неправильный. Убедитесь, что вводите правильный код. Попробуйте снова.";
                else return "Error! Digital code is wrong. Please, make sure you enter the correct digital code and try again.";
            }
        }

        /// <summary>
        /// Failure text for the combined QR-or-digital input.
        /// </summary>
        public static string QrDigitalFailed
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "QR-код не считан или неправильный цифровой код. Убедитесь, что QR-код  хорошо виден, а цифровой код — правильный. Попробуйте снова, изменив расстояние сканера до экрана.";
                else return "QR code was not scanned or incorrect digital code. Make sure thar QR-code is clearly visible or right digital code. And try again";
            }
        }

        /// <summary>
        /// Short label for the digital code input.
        /// </summary>
        public static string Digital
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "Цифровой код";
                else return "Digital code";
            }
        }

        /// <summary>
        /// Short label for the QR code input.
        /// </summary>
        public static string Barcode
        {
            get
            {
                if (Properties.Settings.Default.Language == "RU") return "QR-код";
                else return "QR code";
            }
        }
    }
}
