namespace GaldaVio.Windows;
