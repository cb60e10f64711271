/* Sustituto de user32.dll de Windows fuera de Windows: solo las tres funciones que importa
   Ventana. No hacen nada y contestan como Windows cuando todo va bien. */
void *GetSystemMenu(void *hWnd, int bRevert) { return hWnd; }
int EnableMenuItem(void *hMenu, int uIDEnableItem, int uEnable) { return 0; }
int FlashWindow(void *hWnd, int bInvert) { return 0; }
